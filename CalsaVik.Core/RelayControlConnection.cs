using System.Collections.Concurrent;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>
/// A host's long-lived connection to the relay. It registers the host under its server-issued session id, then waits:
/// when a viewer dials in with a ticket, the relay sends the connection a peer request and the host opens a second,
/// dedicated connection to serve that viewer.
/// </summary>
public sealed class RelayControlConnection : IDisposable
{
    /// <summary>
    /// Sent right after the opcode in RegisterHost, JoinViewer, JoinHost and PresenceQuery. Frames
    /// on an open control connection (Metrics, Inventory, ChatPost, Ping) carry no version.
    /// </summary>
    private const byte ProtocolVersion = RelayProtocol.Version;

    private readonly RelayTunnel _tunnel;
    private readonly System.Threading.Timer _keepAlive;
    /// <summary>
    /// Serialises every write on the shared control stream. Metrics, inventory, chat posts and
    /// pings all take it, so their frames never interleave.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _writeLock = new(1, 1);

    private RelayControlConnection(RelayTunnel tunnel, string sessionId, string identityToken)
    {
        _tunnel = tunnel;
        SessionId = sessionId;
        IdentityToken = identityToken;
        // The first ping goes out after 45 seconds, then every 45 seconds. The returned task is
        // discarded, so PingAsync catches its own send failures.
        _keepAlive = new System.Threading.Timer(_ => _ = PingAsync(), null,
            TimeSpan.FromSeconds(RelayProtocol.KeepAliveSeconds), TimeSpan.FromSeconds(RelayProtocol.KeepAliveSeconds));
    }

    public string SessionId { get; }
    public string IdentityToken { get; }

    public static Task<RelayControlConnection> RegisterAsync(
        RelayEndpoint endpoint, string identityToken, string machineName, CancellationToken ct) =>
        RegisterAsync(endpoint, identityToken, machineName, string.Empty, ct);

    /// <summary>Registers this host with a <paramref name="ticket"/>.</summary>
    public static Task<RelayControlConnection> RegisterAsync(
        RelayEndpoint endpoint, string identityToken, string machineName, string ticket, CancellationToken ct) =>
        RegisterAsync(endpoint, identityToken, machineName, ticket, System.Array.Empty<HostBinding>(), ct);

    /// <summary>Registers this host and hands the relay the viewer <paramref name="bindings"/>.</summary>
    public static async Task<RelayControlConnection> RegisterAsync(
        RelayEndpoint endpoint, string identityToken, string machineName, string ticket,
        IReadOnlyList<HostBinding> bindings, CancellationToken ct)
    {
        var tunnel = await RelayTunnel.OpenAsync(endpoint, ct).ConfigureAwait(false);
        try
        {
            // Trailing strings ride the same appended wire convention the rest of the protocol uses: an older relay
            // reads its known fields and never sees them, a newer one reads them when present.
            await RelayProtocol.SendAsync(
                tunnel.Stream,
                RelayProtocol.Bindings(
                        new MsgWriter((byte)RelayOpcode.Register).Byte(ProtocolVersion)
                            .Str(identityToken ?? string.Empty).Str(machineName).Str(ticket),
                        bindings)
                    .Str(AppUpdate.VersionText)
                    .Int((int)(HostCapabilities.Mailbox | HostCapabilities.Inventory | HostCapabilities.Branding | HostCapabilities.Wake)),
                ct).ConfigureAwait(false);
            // A close before any reply becomes IOException, and an Error frame becomes
            // RelayException.
            MsgReader reply = await ReadOrThrowAsync(tunnel.Stream, ct).ConfigureAwait(false);
            ThrowIfError(reply);
            if (reply.Opcode != (byte)RelayOpcode.Assigned) throw new InvalidDataException(L.T("client.relay.unexpected_reply"));
            // The reply holds the session id, then an identity token. The stored IdentityToken is
            // the relay's, not the one passed in.
            return new RelayControlConnection(tunnel, reply.Str(), reply.Str());
        }
        catch
        {
            // On any failure, relay errors included, the tunnel is closed here and the caller gets
            // nothing to dispose.
            tunnel.Dispose();
            throw;
        }
    }

    /// <summary>A chat envelope delivered to this host. Fires on a background thread.</summary>
    public event Action<MailItem>? MailReceived;
    public event Action<int, MailStatus>? MailPosted;

    /// <summary>A power command for this host. Fires on a background thread.</summary>
    public event Action<WakeOrder>? WakeRequested;

    /// <summary>The relay asks for the machine inventory. Fires on a background thread.</summary>
    public event Action? InventoryRequested;

    /// <summary>Waits for the next peer request. Returns null when the relay closes the connection — after this the
    /// control connection is dead and the host must re-register.</summary>
    public async Task<PeerRequest?> WaitForPeerAsync(CancellationToken ct)
    {
        // Cancellation noticed between messages returns null, the same result as a relay close.
        while (!ct.IsCancellationRequested)
        {
            MsgReader? message = await RelayProtocol.ReceiveAsync(_tunnel.Stream, ct).ConfigureAwait(false);
            if (message is null) return null;
            switch ((RelayOpcode)message.Opcode)
            {
                case RelayOpcode.PeerRequest:
                    // Only ticket and address are required. Each later field is read only while
                    // bytes remain, so a shorter frame yields empty strings and Screen. Only a
                    // mode byte of 1 means Commands.
                    return new PeerRequest(
                        message.Str(), message.Str(),
                        message.HasMore ? message.Str() : string.Empty,
                        message.HasMore ? message.Str() : string.Empty,
                        message.HasMore ? RelayProtocol.Sanitize(message.Str(), 8) : string.Empty,
                        message.HasMore ? message.Str() : string.Empty,
                        message.HasMore && message.Byte() == (byte)SessionMode.Commands ? SessionMode.Commands : SessionMode.Screen);
                case RelayOpcode.ChatDelivery:
                    // A malformed envelope is dropped (ReadMail returns null) and the wait goes
                    // on.
                    if (ReadMail(message) is { } mail) MailReceived?.Invoke(mail);
                    break;
                case RelayOpcode.ChatPosted:
                    // Handlers run synchronously on this read loop, so a slow handler delays the
                    // next peer request.
                    MailPosted?.Invoke(message.Int(), (MailStatus)message.Byte());
                    break;
                case RelayOpcode.InventoryRequest:
                    InventoryRequested?.Invoke();
                    break;
                case RelayOpcode.Wake:
                    // One bad order must not end the whole wait.
                    WakeOrder order;
                    try { order = WakeOrder.ReadFrom(message); }
                    catch (Exception e) when (e is EndOfStreamException or IOException) { break; }
                    WakeRequested?.Invoke(order);
                    break;
                case RelayOpcode.Error:
                    // An Error frame ends the wait with RelayException instead of being skipped.
                    ThrowIfError(message);
                    break;
                // Unrecognised opcodes are ignored and the loop keeps reading.
                default:
                    break;
            }
        }
        return null;
    }

    /// <summary>Connects to the host a viewer named by ticket. The caller keeps the tunnel and runs the session over it.</summary>
    public static async Task<RelayTunnel> JoinAsync(RelayEndpoint endpoint, string ticket, CancellationToken ct)
    {
        var tunnel = await RelayTunnel.OpenAsync(endpoint, ct).ConfigureAwait(false);
        try
        {
            await RelayProtocol.SendAsync(
                tunnel.Stream, new MsgWriter((byte)RelayOpcode.Join).Byte(ProtocolVersion).Str(ticket), ct).ConfigureAwait(false);
            // Returns as soon as the join is sent, without reading a reply. The caller reads the
            // relay's answer from the tunnel.
            return tunnel;
        }
        catch
        {
            tunnel.Dispose();
            throw;
        }
    }

    /// <summary>Connects to a host by its server-issued session id.</summary>
    public static Task<(RelayTunnel Tunnel, string HostName)> OpenSessionAsync(
        RelayEndpoint endpoint, string sessionId, CancellationToken ct) => OpenSessionAsync(endpoint, sessionId, null, ct);

    /// <summary>Connects as a bound operator, presenting the attended-access grant.</summary>
    public static async Task<(RelayTunnel Tunnel, string HostName)> OpenSessionAsync(
        RelayEndpoint endpoint, string sessionId, BoundAccess? access, CancellationToken ct)
    {
        var (tunnel, ready) = await RequestSessionAsync(endpoint, sessionId, access, ct).ConfigureAwait(false);
        return (tunnel, ready.HostName);
    }

    public static Task<(RelayTunnel Tunnel, SessionReady Ready)> RequestSessionAsync(
        RelayEndpoint endpoint, string sessionId, BoundAccess? access, CancellationToken ct) =>
        RequestSessionAsync(endpoint, sessionId, access, Localization.CurrentLang.Announced, ct, SessionMode.Screen);

    /// <summary>Connects to a host and announces which language to use for this session.</summary>
    public static async Task<(RelayTunnel Tunnel, SessionReady Ready)> RequestSessionAsync(
        RelayEndpoint endpoint, string sessionId, BoundAccess? access, Localization.Lang? announce,
        CancellationToken ct, SessionMode mode = SessionMode.Screen)
    {
        var tunnel = await RelayTunnel.OpenAsync(endpoint, ct).ConfigureAwait(false);
        try
        {
            var join = new MsgWriter((byte)RelayOpcode.Connect).Byte(ProtocolVersion).Str(sessionId);
            bool bound = access is not null;
            bool commands = mode != SessionMode.Screen;
            // The attended-access grant rides as two trailing strings.
            if (bound || announce is not null || commands)
            {
                join.Str(access?.BindingId ?? string.Empty).Str(access?.IdToken ?? string.Empty);
            }
            if (announce is { } lang) join.Str(Localization.Langs.Code(lang));
            else if (commands) join.Str(string.Empty);
            if (commands) join.Bool(false).Byte((byte)mode);
            await RelayProtocol.SendAsync(tunnel.Stream, join, ct).ConfigureAwait(false);
            MsgReader reply;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Waits up to 35 seconds for SessionReady, on top of the 20-second connect budget.
                timeout.CancelAfter(TimeSpan.FromSeconds(35));
                reply = await ReadOrThrowAsync(tunnel.Stream, timeout.Token).ConfigureAwait(false);
                ThrowIfError(reply);
                if (reply.Opcode != (byte)RelayOpcode.Ready) throw new InvalidDataException(L.T("client.relay.unexpected_reply"));
                return (tunnel, SessionReady.Read(reply));
            }
        }
        catch
        {
            tunnel.Dispose();
            throw;
        }
    }

    /// <summary>Asks the relay which sessions are currently online, without joining them.</summary>
    public static async Task<IReadOnlyList<HostPresence>> QueryPresenceAsync(
        RelayEndpoint endpoint, IReadOnlyList<string> sessionIds, CancellationToken ct)
    {
        // Nothing is opened or sent for an empty id list or an unconfigured endpoint.
        if (sessionIds.Count == 0 || !endpoint.IsConfigured) return Array.Empty<HostPresence>();
        using var tunnel = await RelayTunnel.OpenAsync(endpoint, ct).ConfigureAwait(false);
        var query = new MsgWriter((byte)RelayOpcode.Presence).Byte(ProtocolVersion);
        // At most 50 ids go in one query, and the written count matches the truncated array. Ids
        // past the 50th are absent from the result.
        var ids = sessionIds.Take(RelayProtocol.MaxPresenceQuery).ToArray();
        query.Int(ids.Length);
        foreach (var id in ids) query.Str(id);
        await RelayProtocol.SendAsync(tunnel.Stream, query, ct).ConfigureAwait(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var reply = await ReadOrThrowAsync(tunnel.Stream, timeout.Token).ConfigureAwait(false);
        ThrowIfError(reply);
        // An unexpected reply opcode returns an empty list, which looks the same as no hosts
        // known.
        if (reply.Opcode != (byte)RelayOpcode.PresenceResult) return Array.Empty<HostPresence>();
        int count = reply.Int();
        var result = new List<HostPresence>(count);
        // Each entry is read in order: session id, online flag, name.
        for (int i = 0; i < count; i++) result.Add(new HostPresence(reply.Str(), reply.Bool(), reply.Str()));
        return result;
    }

    /// <summary>Sends load figures for the relay's fleet dashboard.</summary>
    public Task SendMetricsAsync(HostMetrics metrics, CancellationToken ct) => SendMetricsAsync(metrics, null, ct);

    /// <summary>Sends load figures and, when supplied, who is at the desk — the figures ride first.</summary>
    public async Task SendMetricsAsync(HostMetrics metrics, HostActivity? activity, CancellationToken ct)
    {
        var writer = metrics.WriteTo(new MsgWriter((byte)RelayOpcode.Metrics));
        // Activity is appended after the metrics as optional trailing data.
        if (activity is not null)
        {
            // A negative idle time is sent as 0.
            writer.Str(activity.User).Long(Math.Max(0, activity.IdleSeconds));
        }
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await RelayProtocol.SendAsync(_tunnel.Stream, writer, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Sends the machine inventory for the relay's record.</summary>
    public async Task SendInventoryAsync(HostInventory inventory, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await RelayProtocol.SendAsync(
                _tunnel.Stream, new MsgWriter((byte)RelayOpcode.Inventory).Str(inventory.ToJson()), ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Sends a sealed chat envelope for delivery. The writer lock is shared with PingAsync: two interleaved
    /// SendAsync calls would tear framing. <paramref name="transient"/> appends a transient flag to the post.</summary>
    public async Task PostMailAsync(int tag, string bindingId, byte[] sealedBytes, CancellationToken ct, bool transient = false)
    {
        // The flag follows the blob and is written only when true, so a normal post carries no
        // trailing byte.
        var post = RelayProtocol.Blob(new MsgWriter((byte)RelayOpcode.ChatPost).Int(tag).Str(bindingId), sealedBytes);
        if (transient) post.Bool(true);
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try { await RelayProtocol.SendAsync(_tunnel.Stream, post, ct).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }

    internal static MailItem? ReadMail(MsgReader message)
    {
        try
        {
            var from = RelayProtocol.Sanitize(message.Str(), 64);
            // The sender is passed through Sanitize with a bound of 64, and the timestamp is Unix
            // milliseconds. The blob is limited to 30 * 1024 = 30720. Any parse failure returns
            // null instead of throwing into the read loop.
            var sent = DateTimeOffset.FromUnixTimeMilliseconds(message.Long());
            return new MailItem(from, sent, RelayProtocol.ReadBlob(message, ChatMailbox.MaxSealed));
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IOException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Timer callback; it never waits for the lock.
    /// </summary>
    private async Task PingAsync()
    {
        if (!await _writeLock.WaitAsync(0).ConfigureAwait(false)) return;   // another write is in progress; skip this round
        // A ping cannot be cancelled once started. Only the lock skip above avoids it.
        try { await RelayProtocol.SendAsync(_tunnel.Stream, new MsgWriter((byte)RelayOpcode.Ping), CancellationToken.None).ConfigureAwait(false); }
        catch { /* the read loop will see the dead connection */ }
        finally { _writeLock.Release(); }
    }

    private static async Task<MsgReader> ReadOrThrowAsync(Stream stream, CancellationToken ct) =>
        await RelayProtocol.ReceiveAsync(stream, ct).ConfigureAwait(false) ?? throw new IOException(L.T("client.relay.closed"));

    private static void ThrowIfError(MsgReader message)
    {
        if (message.Opcode != (byte)RelayOpcode.Error) return;
        // Error frame layout: a code byte, then a detail string.
        var error = (RelayError)message.Byte();
        throw new RelayException(error, RelayProtocol.DescribeError(error, message.Str()));
    }

    public void Dispose()
    {
        // Stopping the timer first keeps new pings from starting while the tunnel and lock are
        // torn down.
        _keepAlive.Dispose();
        _tunnel.Dispose();
        _writeLock.Dispose();
    }
}
