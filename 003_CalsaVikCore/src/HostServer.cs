using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>
/// The host's half of a session (the viewer's half is <see cref="ViewerConnection"/>): it proves the
/// secret, asks the person at the machine, then serves the screen or the commands, files, chat and
/// system requests over the <see cref="SecureChannel"/>. The program that creates it hands in the
/// capturer, the injector, the consent question, the binding store and the chat display.
/// </summary>
public sealed class HostServer(Func<IScreenCapturer> capturers, IInputInjector injector)
{
    public event Action<string>? Log;
    /// <summary>Structured counterpart of <see cref="Log"/>.</summary>
    public event Action<LogLine>? Line;

    /// <summary>Asks the person at the machine: the peer and how many sessions are already connected.</summary>
    public Func<SessionPeer, int, Task<bool>> Consent { get; set; } = (_, _) => Task.FromResult(false);

    /// <summary>Whether a bound peer is let in without the consent question.</summary>
    public Func<bool> Unattended { get; set; } = () => false;

    /// <summary>Whether identified operators may be granted a binding.</summary>
    public Func<bool> AllowBound { get; set; } = () => false;

    /// <summary>Stores a binding granted to an identified operator.</summary>
    public Action<BoundOperator>? BindingGranted { get; set; }

    /// <summary>Installs the program at a viewer's request: the viewer's language in, success and message out; null when this copy cannot install.</summary>
    public Func<Lang, Task<(bool Ok, string Message)>>? Install { get; set; }

    /// <summary>True for the installed copy.</summary>
    public bool Installed { get; set; }

    /// <summary>Ctrl+Alt+Del asked by a viewer.</summary>
    public Action? SecureAttention { get; set; }

    /// <summary>A chat line from a connected viewer.</summary>
    public event Action<SessionPeer, ChatEntry>? ChatReceived;

    /// <summary>An offline letter: the sender's name and the text.</summary>
    public event Action<string, string>? MailReceived;

    public event Action<SessionPeer>? SessionStarted;
    public event Action<SessionPeer>? SessionEnded;

    /// <summary>Sessions being served now.</summary>
    public int ConnectedCount => 0;

    /// <summary>Sends a chat line to every connected viewer; false when none is connected.</summary>
    public bool SendChat(string text) => false;

    public Task ReceiveMailAsync(string name, string text)
    {
        MailReceived?.Invoke(name, text);
        return Task.CompletedTask;
    }

    public Task RunSessionAsync(Stream stream, string secret, SessionPeer peer, CancellationToken ct)
        => Task.CompletedTask;
}
