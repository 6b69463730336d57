using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalsaVik.Core;

/// <summary>Relay connection accepted with the account that owns the client key.</summary>
public sealed record HostBinding(string BindingId, string UserId);

/// <summary>One binding together with its account identity token.</summary>
public sealed record BoundAccess(string BindingId, string IdToken);

/// <summary>Remote control accepted by the host.</summary>
/// <param name="HostName">Host name as sent by the host.</param>
/// <param name="Notice">
/// Text the host asks to be shown before the controller's session starts.
/// Empty when no notice applies.
/// </param>
/// <param name="MaxSeconds">
/// Maximum duration of the controlling session, in seconds. Zero means no limit.
/// </param>
public sealed record SessionReady(string HostName, string Notice = "", int MaxSeconds = 0)
{
    /// <summary>Maximum accepted notice length; enough for a full sentence.</summary>
    public const int MaxNoticeLength = 400;

    /// <summary>
    /// Permitted duration of the controlling session, or null when unlimited
    /// (no <see cref="MaxSeconds"/> part in the message — an older host).
    /// </summary>
    public TimeSpan? MaxDuration => MaxSeconds > 0 ? TimeSpan.FromSeconds(MaxSeconds) : null;

    /// <summary>Message sent to the controlling client once the host accepted access.</summary>
    public MsgWriter ToMessage()
    {
        var writer = new MsgWriter((byte)RelayOpcode.Ready).Str(HostName);
        // Notice and limit are written only when either is set, so a plain acceptance stays a
        // name-only message. The notice is written even when empty, because the reader takes it
        // before the seconds.
        if (Notice.Length > 0 || MaxSeconds > 0)
        {
            // A negative limit is sent as 0, meaning no limit.
            writer.Str(Notice).Int(Math.Max(0, MaxSeconds));
        }
        return writer;
    }

    /// <summary>Reads the message body; both parts are optional for an older host.</summary>
    public static SessionReady Read(MsgReader reader)
    {
        var hostName = reader.Str();
        // An older host sends only the name; it reads as no notice and no limit.
        if (!reader.HasMore)
        {
            return new SessionReady(hostName);
        }
        // Host text is stripped of control characters and capped at 400 characters before it is
        // shown.
        var notice = RelayProtocol.Sanitize(reader.Str(), MaxNoticeLength);
        // A missing or negative value reads as 0, meaning unlimited.
        var seconds = reader.HasMore ? Math.Max(0, reader.Int()) : 0;
        return new SessionReady(hostName, notice, seconds);
    }
}

/// <summary>Authentication was refused.</summary>
public sealed class AuthenticationFailedException : Exception
{
    public AuthenticationFailedException(string message) : base(message)
    {
    }
}
