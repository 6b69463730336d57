using System.Diagnostics;
using System.Security.Cryptography;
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
    private readonly Func<IScreenCapturer> _capturers = capturers;
    private readonly IInputInjector _injector = injector;
    private readonly List<Session> _sessions = [];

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

    /// <summary>The session id this host is reached under on the relay, handed to an operator with a binding.</summary>
    public Func<string> SessionId { get; set; } = () => string.Empty;

    /// <summary>Where uploads land; null for the Desktop.</summary>
    public string? UploadFolder { get; set; }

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
    public int ConnectedCount
    {
        get { lock (_sessions) return _sessions.Count; }
    }

    /// <summary>Sends a chat line to every connected viewer; false when none is connected.</summary>
    public bool SendChat(string text)
    {
        Session[] sessions;
        lock (_sessions) sessions = [.. _sessions];
        foreach (var session in sessions)
            session.Post(new MsgWriter(MsgType.ChatMessage).Str(MachineInfo.UserName).Str(text));
        return sessions.Length > 0;
    }

    public Task ReceiveMailAsync(string name, string text)
    {
        MailReceived?.Invoke(name, text);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Serves one viewer until it leaves, the channel fails or <paramref name="ct"/> is cancelled.
    /// A wrong secret and a refusal end it with a log line; a broken channel ends it with a warning.
    /// </summary>
    public async Task RunSessionAsync(Stream stream, string secret, SessionPeer peer, CancellationToken ct)
    {
        SecureChannel channel;
        try
        {
            channel = await SecureChannel.AcceptAsync(stream, secret, ct).ConfigureAwait(false);
        }
        catch (AuthenticationFailedException)
        {
            Emit(LogSeverity.Warning, L.T("core.server.wrong_secret", ("peer", peer.Description)));
            return;
        }
        using var _ = channel;
        // Asked before anything is served; only a bound peer with unattended access on skips it.
        var unattended = peer.Bound && Unattended();
        if (!unattended && !await Consent(peer, ConnectedCount).ConfigureAwait(false))
        {
            Emit(LogSeverity.Info, L.T("core.server.declined", ("peer", peer.Description)));
            await channel.SendAsync(new MsgWriter(MsgType.Bye)
                .Str(L.T(peer.ViewerLang, "core.server.declined_peer")), ct).ConfigureAwait(false);
            return;
        }

        var session = new Session(this, channel, peer, unattended);
        lock (_sessions) _sessions.Add(session);
        Emit(LogSeverity.Info, L.T("core.server.session_started", ("peer", peer.Description)));
        SessionStarted?.Invoke(peer);
        try
        {
            await session.RunAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            lock (_sessions) _sessions.Remove(session);
            Emit(LogSeverity.Info, L.T("core.server.session_ended", ("peer", peer.Description)));
            SessionEnded?.Invoke(peer);
        }
    }

    private void Emit(LogSeverity severity, string text)
    {
        Log?.Invoke(text);
        Line?.Invoke(new LogLine(severity, text));
    }

    /// <summary>One served viewer: the receive loop, the screen loop and the work they start.</summary>
    private sealed class Session(HostServer server, SecureChannel channel, SessionPeer peer, bool unattended)
    {
        private readonly CancellationTokenSource _end = new();
        private readonly SystemMonitor _monitor = new();
        private readonly Lock _commandLock = new();
        private volatile CaptureQuality _quality = CaptureQuality.Default;
        private IScreenCapturer? _capturer;
        private CancellationTokenSource? _command;
        private int _commandId;
        private InputRejection? _rejection;
        private bool _granted;

        private Lang Lang => peer.ViewerLang;

        public async Task RunAsync(CancellationToken ct)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _end.Token);
            var token = linked.Token;
            var uploads = new FileReceiver(channel.SendAsync, TransferChannel.Upload, server.UploadFolder, Lang);
            var files = new RemoteFileService(channel.SendAsync, Lang);
            uploads.Line += line => server.Emit(line.Severity, line.Text);
            files.Line += line => server.Emit(line.Severity, line.Text);
            var feedback = server._injector as IInputFeedback;
            var screen = Task.CompletedTask;
            try
            {
                await channel.SendAsync(new MsgWriter(MsgType.HostHello)
                    .Byte((byte)Features()).Str(MachineInfo.UserName).Str(MachineInfo.Domain), token).ConfigureAwait(false);
                if (peer.Mode == SessionMode.Screen)
                {
                    _capturer = server._capturers();
                    if (feedback is not null)
                    {
                        feedback.Rejected += OnRejected;
                        feedback.Accepted += OnAccepted;
                    }
                    await channel.SendAsync(new MsgWriter(MsgType.InputPolicy).Bool(true), token).ConfigureAwait(false);
                    var capturer = _capturer;
                    screen = Task.Run(() => ScreenLoopAsync(capturer, token));
                }
                await ReceiveLoopAsync(uploads, files, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (Exception e) when (e is IOException or InvalidDataException or CryptographicException)
            {
                server.Emit(LogSeverity.Warning, L.T("core.server.session_failed", ("peer", peer.Description), ("error", e.Message)));
            }
            finally
            {
                // The screen loop is stopped before the capturer it uses is released.
                _end.Cancel();
                await screen.ConfigureAwait(false);
                if (_capturer is not null)
                {
                    if (feedback is not null)
                    {
                        feedback.Rejected -= OnRejected;
                        feedback.Accepted -= OnAccepted;
                    }
                    server._injector.ReleaseAll();
                    _capturer.Dispose();
                }
                uploads.Dispose();
                files.Dispose();
            }
        }

        private HostFeatures Features()
        {
            var features = HostFeatures.Chat | HostFeatures.SystemInfo | HostFeatures.System | HostFeatures.Commands;
            if (server.Install is not null && !server.Installed) features |= HostFeatures.Installable;
            if (server.Installed) features |= HostFeatures.Installed;
            if (unattended) features |= HostFeatures.Unattended;
            return features;
        }

        private async Task ReceiveLoopAsync(FileReceiver uploads, RemoteFileService files, CancellationToken token)
        {
            var input = server._injector;
            while (true)
            {
                var payload = await channel.ReceiveAsync(token).ConfigureAwait(false);
                if (payload is null) return;
                var reader = new MsgReader(payload);
                // Fields are read in argument order, which is the wire order.
                switch (reader.Type)
                {
                    case MsgType.Bye:
                        return;
                    case MsgType.MouseMove when _capturer is { } capturer:
                        // The injector is shared, so each move maps through this session's image.
                        input.ScreenBounds = capturer.ScreenBounds;
                        input.ImageSize = capturer.ImageSize;
                        input.MoveTo(reader.Int(), reader.Int());
                        break;
                    case MsgType.MouseButton when _capturer is not null:
                        input.Button(reader.Byte(), reader.Bool());
                        break;
                    case MsgType.MouseWheel when _capturer is not null:
                        input.Wheel(reader.Int(), reader.Bool());
                        break;
                    case MsgType.KeyEvent when _capturer is not null:
                        input.Key((ushort)reader.Int(), (ushort)reader.Int(), reader.Bool(), reader.Bool());
                        break;
                    case MsgType.ReleaseAllKeys when _capturer is not null:
                        input.ReleaseAll();
                        break;
                    case MsgType.SetQuality:
                        _quality = new CaptureQuality(
                            Math.Clamp(reader.Int(), 1, 100), Math.Clamp(reader.Int(), 1, 100), Math.Clamp(reader.Int(), 1, 60));
                        break;
                    case MsgType.ViewerHello:
                        Bind(reader.Str(), reader.Str());
                        break;
                    case MsgType.InstallRequest:
                        Background(InstallAsync);
                        break;
                    case MsgType.FileStart or MsgType.FileChunk or MsgType.FileEnd or MsgType.FileCancel:
                        await uploads.HandleAsync(reader, token).ConfigureAwait(false);
                        break;
                    case MsgType.ListRequest or MsgType.DownloadRequest or MsgType.DownloadCancel
                        or MsgType.DownloadProgress or MsgType.DownloadDone:
                        await files.HandleAsync(reader, token).ConfigureAwait(false);
                        break;
                    case MsgType.ChatMessage:
                        {
                            var text = ChatText.Clean(reader.Str());
                            if (text.Length > 0)
                                server.ChatReceived?.Invoke(peer, new ChatEntry(DateTimeOffset.Now, peer.ChatName, text));
                            break;
                        }
                    case MsgType.SystemRequest:
                        Background(SnapshotAsync);
                        break;
                    case MsgType.EndProcess:
                        {
                            var id = reader.Int();
                            var name = reader.Str();
                            Background(() => EndProcessAsync(id, name));
                            break;
                        }
                    case MsgType.CommandRun:
                        RunCommand(reader.Int(), (CommandShell)reader.Byte(), reader.Str(), reader.Int(), token);
                        break;
                    case MsgType.CommandCancel:
                        {
                            var id = reader.Int();
                            CancellationTokenSource? running;
                            lock (_commandLock) running = id == _commandId ? _command : null;
                            // The command may end and release its source meanwhile.
                            try { running?.Cancel(); } catch (ObjectDisposedException) { }
                            break;
                        }
                    case MsgType.SecureAttention:
                        server.SecureAttention?.Invoke();
                        break;
                }
            }
        }

        /// <summary>
        /// Sends tiles at the viewer's quality and pace; a layout change sends new geometry and asks
        /// for a whole frame, and a failing capture is told once per change of its text.
        /// </summary>
        private async Task ScreenLoopAsync(IScreenCapturer capturer, CancellationToken token)
        {
            try
            {
                var prepared = _quality;
                capturer.Prepare(prepared);
                await SendScreenInfoAsync(capturer, token).ConfigureAwait(false);
                string? failureText = null;
                while (!token.IsCancellationRequested)
                {
                    var started = Stopwatch.GetTimestamp();
                    var quality = _quality;
                    if (!ReferenceEquals(quality, prepared)) capturer.Prepare(prepared = quality);
                    var captured = capturer.TryCapture(quality, out var tiles, out var failure);
                    if (capturer.ConsumeLayoutChange())
                    {
                        // Tiles taken across the change are dropped; the next capture is whole.
                        await SendScreenInfoAsync(capturer, token).ConfigureAwait(false);
                        capturer.Invalidate();
                    }
                    else if (captured)
                    {
                        failureText = null;
                        if (tiles.Count > 0) await SendTilesAsync(tiles, token).ConfigureAwait(false);
                    }
                    else if (failure.Describe(Lang) is var text && text != failureText)
                    {
                        failureText = text;
                        await channel.SendAsync(new MsgWriter(MsgType.Info).Str(text), token).ConfigureAwait(false);
                    }
                    var wait = TimeSpan.FromSeconds(1.0 / quality.Fps) - Stopwatch.GetElapsedTime(started);
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception e) when (!token.IsCancellationRequested)
            {
                server.Emit(LogSeverity.Warning, L.T("core.server.session_failed", ("peer", peer.Description), ("error", e.Message)));
                _end.Cancel();
            }
        }

        private Task SendScreenInfoAsync(IScreenCapturer capturer, CancellationToken token) =>
            channel.SendAsync(new MsgWriter(MsgType.ScreenInfo)
                .Int(capturer.ImageSize.Width).Int(capturer.ImageSize.Height)
                .Int(capturer.Columns).Int(capturer.Rows).Int(capturer.TileSize), token);

        private Task SendTilesAsync(List<TilePayload> tiles, CancellationToken token)
        {
            var writer = new MsgWriter(MsgType.TileBatch).Int(tiles.Count);
            foreach (var tile in tiles)
                writer.Int(tile.Index).Int(tile.Jpeg.Length).Raw(tile.Jpeg, 0, tile.Jpeg.Length);
            return channel.SendAsync(writer, token);
        }

        private void OnRejected(InputRejection why)
        {
            // Told once until input is accepted again, not for every refused move.
            if (_rejection == why) return;
            _rejection = why;
            Post(new MsgWriter(MsgType.Info).Str(why switch
            {
                InputRejection.SecureDesktop => L.T(Lang, "core.server.input_secure_desktop"),
                InputRejection.NotInjectable => L.T(Lang, "core.server.input_not_injectable"),
                _ => L.T(Lang, "core.server.input_failed"),
            }));
        }

        private void OnAccepted() => _rejection = null;

        /// <summary>Grants one binding per session to an identified operator who has none.</summary>
        private void Bind(string userId, string name)
        {
            if (userId.Length == 0 || peer.Bound || _granted || !server.AllowBound()) return;
            _granted = true;
            var shown = RelayProtocol.Sanitize(name, 96);
            var grant = new BindGrant(
                RelayProtocol.RandomToken(16), RelayProtocol.RandomToken(32), server.SessionId(), Environment.MachineName);
            server.BindingGranted?.Invoke(new BoundOperator(grant.BindingId, RelayProtocol.Sanitize(userId, 128), shown, grant.Secret));
            server.Emit(LogSeverity.Info, L.T("core.server.binding_granted", ("name", shown)));
            Post(new MsgWriter(MsgType.BindGranted)
                .Str(grant.BindingId).Str(grant.Secret).Str(grant.SessionId).Str(grant.HostName));
        }

        private async Task InstallAsync()
        {
            if (server.Install is not { } install || server.Installed)
            {
                await SendStatusAsync(InstallState.Failed, L.T(Lang, "core.server.install_unavailable")).ConfigureAwait(false);
                return;
            }
            await SendStatusAsync(InstallState.WaitingForUser, L.T(Lang, "core.server.install_waiting")).ConfigureAwait(false);
            var (ok, message) = await install(Lang).ConfigureAwait(false);
            await SendStatusAsync(ok ? InstallState.Completed : InstallState.Failed, message).ConfigureAwait(false);
        }

        private Task SendStatusAsync(InstallState state, string text) =>
            channel.SendAsync(new MsgWriter(MsgType.InstallStatus).Byte((byte)state).Str(text), _end.Token);

        private async Task SnapshotAsync()
        {
            MsgWriter reply;
            try
            {
                reply = _monitor.Snapshot().WriteTo(new MsgWriter(MsgType.SystemSnapshot));
            }
            catch (Exception e)
            {
                reply = new MsgWriter(MsgType.Info).Str(L.T(Lang, "core.server.system_failed", ("error", e.Message)));
            }
            await channel.SendAsync(reply, _end.Token).ConfigureAwait(false);
        }

        private async Task EndProcessAsync(int id, string name)
        {
            var outcome = _monitor.EndProcess(id, name);
            var message = outcome switch
            {
                ProcessEndOutcome.Ended => L.T(Lang, "core.server.process_ended", ("name", name)),
                ProcessEndOutcome.NotFound => L.T(Lang, "core.server.process_not_found", ("name", name)),
                ProcessEndOutcome.Protected => L.T(Lang, "core.server.process_protected", ("name", name)),
                ProcessEndOutcome.Denied => L.T(Lang, "core.server.process_denied", ("name", name)),
                _ => L.T(Lang, "core.server.process_failed", ("name", name)),
            };
            await channel.SendAsync(new MsgWriter(MsgType.ProcessResult)
                .Int(id).Bool(outcome == ProcessEndOutcome.Ended).Str(message), _end.Token).ConfigureAwait(false);
        }

        /// <summary>One command at a time; a second one while it runs is answered Busy.</summary>
        private void RunCommand(int id, CommandShell shell, string text, int seconds, CancellationToken token)
        {
            CancellationTokenSource cancel;
            lock (_commandLock)
            {
                if (_command is not null)
                {
                    Post(Exit(new CommandResult(id, CommandOutcome.Busy, -1, TimeSpan.Zero, false, L.T(Lang, "core.server.command_busy"))));
                    return;
                }
                _command = cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
                _commandId = id;
            }
            Background(async () =>
            {
                try
                {
                    var result = await CommandRunner.RunAsync(id, shell, text, TimeSpan.FromSeconds(seconds),
                        (error, output) => channel.SendAsync(new MsgWriter(MsgType.CommandOutput).Int(id).Bool(error).Str(output), _end.Token),
                        Lang, cancel.Token).ConfigureAwait(false);
                    await channel.SendAsync(Exit(result), _end.Token).ConfigureAwait(false);
                }
                finally
                {
                    lock (_commandLock) _command = null;
                    cancel.Dispose();
                }
            });
        }

        private static MsgWriter Exit(CommandResult result) =>
            new MsgWriter(MsgType.CommandExit).Int(result.Id).Byte((byte)result.Outcome).Int(result.ExitCode)
                .Long((long)result.Elapsed.TotalMilliseconds).Bool(result.Truncated).Str(result.Message);

        /// <summary>Sends from outside the receive loop; a send after the session ended is dropped.</summary>
        public void Post(MsgWriter writer) => Background(() => channel.SendAsync(writer, _end.Token));

        /// <summary>Runs work beside the receive loop; the session ending while it sends is not an error.</summary>
        private static void Background(Func<Task> work) => _ = Task.Run(async () =>
        {
            try { await work().ConfigureAwait(false); }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        });
    }
}
