/*
 * Keeps a mailbox connection to a relay open for as long as `RunAsync` runs, and multiplexes
 * request-reply calls over that one stream. `RunAsync` loops through these steps: read the binding
 * ids, fetch a fresh token, then call `ServeAsync`. `ServeAsync` sends the hello, publishes the
 * stream, and dispatches incoming messages until the session ends. `PostAsync`,
 * `RequestProfileAsync`, `WakeAsync` and `UpdateOrgAsync` each register a tagged completion source
 * before writing. The receive loop completes it by tag, and `Disconnected` resolves every leftover
 * one with an offline-style result. Writes share `_writeLock` so frames never interleave on the
 * stream.
 */
using System.Collections.Concurrent;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// Il client che apre e mantiene verso il relay la connessione-casella e,
/// su quella, l'invio delle blob, i messaggi in arrivo e il catalogo.
///
/// Identità rifiutata → avvisa e aspetta a lungo prima di ritentare.
/// Rete caduta → backoff e riconnessione.
public sealed class MailboxClient : IDisposable
{
    private RelayEndpoint endpoint;
    private Func<CancellationToken, Task<string>> idToken;
    private Func<IReadOnlyList<string>> bindingIds;

    public event Action<MailItem>? Received;
    public event Action<bool>? ConnectedChanged;
    public event Action<RelayException>? Refused;
    public event Action<DirectoryPart, IReadOnlyList<HostCard>>? Directory;

    /// <summary>
    /// Used as both the first delay and the period of the ping timer in `ServeAsync`.
    /// </summary>
    public TimeSpan KeepAlive { get; init; } = TimeSpan.FromSeconds(RelayProtocol.KeepAliveSeconds);
    public bool IsConnected => Volatile.Read(ref _stream) is not null;

    private const int MaxBackoffSeconds = 60;

    /// <summary>
    /// Waiters keyed by tag. `_pending` serves both `PostAsync` and `UpdateOrgAsync`, since both
    /// are answered by `ChatPosted`. One `_tag` counter feeds all three dictionaries, so tags never
    /// repeat across request kinds within the counter's range.
    /// </summary>
    private ConcurrentDictionary<int, TaskCompletionSource<MailStatus>> _pending = new();
    private ConcurrentDictionary<int, TaskCompletionSource<string>> _profiles = new();
    private ConcurrentDictionary<int, TaskCompletionSource<(WakeStatus status, int inventory)>> _wakes = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Max count 1, so any number of `Reconnect` calls before a wait collapse into a single pending
    /// wake-up. That leftover release makes the next `WaitForWakeAsync` return at once.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly System.Threading.Lock _sync = new();
    /// <summary>
    /// Completed when a session is ready, and swapped for a fresh one by `Disconnected`. Readers
    /// must take it under `_sync` to avoid grabbing an instance that is about to be replaced.
    /// </summary>
    private TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _current;
    private Stream? _stream;
    /// <summary>
    /// Replaced wholesale by `ServeAsync` and never mutated, so `Accepts` can read it without a
    /// lock.
    /// </summary>
    private IReadOnlySet<string> _accepted = new HashSet<string>(StringComparer.Ordinal);
    private int _tag;
    private volatile bool _disposed;

    /// Gli id del proprio mazzo vengono letti a ogni (ri)connessione
    /// e solo in quel momento.
    public MailboxClient(
        RelayEndpoint endpoint,
        Func<CancellationToken, Task<string>> idToken,
        Func<IReadOnlyList<string>> bindingIds)
    {
        this.endpoint = endpoint;
        this.idToken = idToken;
        this.bindingIds = bindingIds;
    }

    public bool Accepts(string bindingId) => _accepted.Contains(bindingId);

    /// Il mazzo è cambiato (nuovo scambio, unpair): riconnette subito
    /// col mazzo corrente invece di aspettare il giro di backoff.
    public void Reconnect()
    {
        // Cancelling `_current` makes the running session end with an `OperationCanceledException`
        // whose outer token is not cancelled. `RunAsync` then reconnects without waiting for the
        // backoff.
        using (_sync.EnterScope())
        {
            try
            {
                _current?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        try
        {
            // Ends any backoff, idle or refusal wait in `RunAsync`. A `SemaphoreFullException`
            // just means a wake-up is already pending.
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Seconds to wait after a failed or short session. It doubles after each such wait, giving
        // 2, 4, 8, 16, 32, then 60 and 60 again.
        var backoff = 2;
        while (!ct.IsCancellationRequested && !_disposed)
        {
            // Senza nessun mazzo attivo non c'è niente da tenere aperto:
            // si aspetta senza passare per il relay. Il mazzo si legge a
            // ogni giro, e a ogni giro si chiede un token nuovo.
            var wait = true;
            try
            {
                var ids = bindingIds();
                // The `finally` below still runs on this path. It finds no stream, so it raises no
                // event.
                if (ids.Count == 0)
                {
                    await WaitForWakeAsync(Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false);
                    continue;
                }

                var authorizationToken = await idToken(ct).ConfigureAwait(false);

                // Linked to `ct` so that either stopping the run or a `Reconnect` ends the
                // session.
                using var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
                using (_sync.EnterScope())
                {
                    _current = connection;
                    // Disposed while the token was fetched: Reconnect found no connection to cancel.
                    if (_disposed) connection.Cancel();
                }

                // `ServeAsync` returns normally only when the relay closes the stream. Because
                // backoff is reset to 2 first, a relay that keeps dropping within a minute is
                // retried every 2 seconds. A session of five minutes is followed by an immediate
                // reconnect.
                var opened = DateTime.UtcNow;
                await ServeAsync(ids, authorizationToken, connection.Token).ConfigureAwait(false);
                backoff = 2;
                // Una casella chiusa in fretta dopo essersi aperta (relay
                // che accetta e scarta, rete che cade sul Welcome) non è
                // un giro finito: senza il backoff la riconnessione
                // girerebbe a raffica.
                wait = DateTime.UtcNow - opened < TimeSpan.FromMinutes(1);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                // This case is reached through `Reconnect` or `Dispose`, and also when the
                // 20-second reply timeout in `ServeAsync` fires, since that uses its own token. In
                // every such case the loop retries at once.
                wait = false;
            }
            catch (RelayException relayError) when (
                relayError.Error == RelayError.Unauthorized
                || relayError.Error == RelayError.LoginRequired
                || relayError.Error == RelayError.License)
            {
                // These three codes mean the identity itself was refused. Any other
                // `RelayException` code falls to the generic handler below and uses the short
                // backoff.
                Refused?.Invoke(relayError);
                // Ritentare col backoff breve martellerebbe il relay con
                // la stessa richiesta rifiutata: si aspetta molto più a
                // lungo, svegliabili via _wake.
                try
                {
                    await WaitForWakeAsync(TimeSpan.FromMinutes(15), ct).ConfigureAwait(false);
                    continue;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // La perdita di rete è rumore passeggero: si riprova col backoff.
            catch (Exception error) when (
                error is IOException
                or System.Net.Sockets.SocketException
                or InvalidDataException
                or RelayException
                or ObjectDisposedException
                or TimeoutException
                or System.Security.Authentication.AuthenticationException
                or InvalidOperationException
                or HttpRequestException)
            {
            }
            finally
            {
                using (_sync.EnterScope())
                {
                    // Cleared before `Disconnected` so that a `Reconnect` racing with teardown
                    // cannot cancel a source that `using` is about to dispose. Any
                    // `ObjectDisposedException` from that race is caught in `Reconnect`.
                    _current = null;
                }

                Disconnected();
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            if (wait)
            {
                try
                {
                    // The return value is ignored: a timeout and a wake-up both lead to the next
                    // attempt.
                    await WaitForWakeAsync(TimeSpan.FromSeconds(backoff), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                backoff = Math.Min(backoff * 2, MaxBackoffSeconds);
            }
        }
    }

    /// Invia una blob e aspetta l'esito. Non riconnette: se la casella
    /// non è aperta entro 10 secondi l'esito è Offline.
    public async Task<MailStatus> PostAsync(string bindingId, byte[] sealedBytes, CancellationToken ct)
        => await PostAsync(bindingId, sealedBytes, transient: false, ct).ConfigureAwait(false);

    /// `transient`: il messaggio porta il flag di consegna solo in vivo.
    public async Task<MailStatus> PostAsync(string bindingId, byte[] sealedBytes, bool transient, CancellationToken ct)
    {
        Task connections;
        using (_sync.EnterScope())
        {
            // Snapshot taken under `_sync` because `Disconnected` replaces `_connected`. Waiting
            // on the old task after a swap would only hit the 10-second timeout.
            connections = _connected.Task;
        }

        try
        {
            // A cancelled `ct` is not caught here, so it propagates to the caller instead of
            // becoming `Offline`.
            await connections.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return MailStatus.Offline;
        }

        // Dopo la connessione: solo allora `_accepted` riflette il mazzo
        // accettato dal relay.
        if (!Accepts(bindingId))
        {
            return MailStatus.Refused;
        }

        // The connection can drop between the wait and this read, in which case the result is
        // `Offline`.
        var stream = Volatile.Read(ref _stream);
        if (stream is null)
        {
            return MailStatus.Offline;
        }

        var tag = Interlocked.Increment(ref _tag);
        var answer = new TaskCompletionSource<MailStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so that a `ChatPosted` reply arriving immediately still finds
        // its waiter.
        _pending[tag] = answer;
        try
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            MsgWriter sender;
            try
            {
                sender = RelayProtocol.Blob(new MsgWriter((byte)RelayOpcode.ChatPost).Int(tag).Str(bindingId), sealedBytes);
                if (transient)
                {
                    // Appended after the blob, so a post without the flag simply ends one field
                    // earlier.
                    sender.Bool(true);
                }

                await RelayProtocol.SendAsync(stream, sender, ct).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }

            // A missing reply surfaces as a `TimeoutException` after 20 seconds and maps to
            // `Offline`. If the session drops first, `Disconnected` completes the waiter with
            // `Offline` directly.
            return await answer.Task.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException
            or ObjectDisposedException
            or System.Net.Sockets.SocketException
            or TimeoutException)
        {
            return MailStatus.Offline;
        }
        finally
        {
            // Runs on every exit path, so a late reply for this tag finds no waiter and is dropped
            // by the receive loop.
            _pending.TryRemove(tag, out _);
        }
    }

    /// Chiede al relay il profilo di un host collegato; null se la
    /// casella è chiusa o la risposta non arriva.
    public async Task<HostProfile?> RequestProfileAsync(string sessionId, bool refresh, CancellationToken ct)
    {
        var stream = Volatile.Read(ref _stream);
        if (stream is null)
        {
            return null;
        }

        var tag = Interlocked.Increment(ref _tag);
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _profiles[tag] = answer;
        try
        {
            await WriteAsync(stream, new MsgWriter((byte)RelayOpcode.HostInfoRequest).Int(tag).Str(sessionId).Bool(refresh), ct).ConfigureAwait(false);
            // The receive loop turns an empty JSON string into null, and `Disconnected` also sets
            // null. The `HostJson.Deserialize` call decides what it returns for null.
            var json = await answer.Task.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
            return HostJson.Deserialize<HostProfile>(json);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or System.Net.Sockets.SocketException or TimeoutException)
        {
            return null;
        }
        finally
        {
            _profiles.TryRemove(tag, out _);
        }
    }

    /// Chiede al relay di svegliare un host; Offline se la casella è
    /// chiusa o la risposta non arriva.
    public async Task<(WakeStatus status, int inventory)> WakeAsync(string sessionId, CancellationToken ct)
    {
        var stream = Volatile.Read(ref _stream);
        if (stream is null)
        {
            return (WakeStatus.Unavailable, 0);
        }

        var tag = Interlocked.Increment(ref _tag);
        var answer = new TaskCompletionSource<(WakeStatus, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _wakes[tag] = answer;
        try
        {
            await WriteAsync(stream, new MsgWriter((byte)RelayOpcode.WakeRequest).Int(tag).Str(sessionId), ct).ConfigureAwait(false);
            return await answer.Task.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or System.Net.Sockets.SocketException or TimeoutException)
        {
            return (WakeStatus.Unavailable, 0);
        }
        finally
        {
            _wakes.TryRemove(tag, out _);
        }
    }

    /// Aggiornamento facoltativo dell'organizzazione pubblica del computer corrente.
    public async Task<MailStatus> UpdateOrgAsync(string sessionId, HostOrg org, CancellationToken ct)
    {
        var stream = Volatile.Read(ref _stream);
        if (stream is null)
        {
            return MailStatus.Offline;
        }

        // The four `Clean()`ed fields are written in a fixed order: company, site, department,
        // device type.
        var cleaned = org.Clean();
        var tag = Interlocked.Increment(ref _tag);
        var answer = new TaskCompletionSource<MailStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[tag] = answer;
        try
        {
            await WriteAsync(stream, new MsgWriter((byte)RelayOpcode.OrgUpdate)
                .Int(tag).Str(sessionId)
                .Str(cleaned.Company).Str(cleaned.Site).Str(cleaned.Department).Str(cleaned.DeviceType), ct).ConfigureAwait(false);
            return await answer.Task.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or System.Net.Sockets.SocketException or TimeoutException)
        {
            return MailStatus.Offline;
        }
        finally
        {
            _pending.TryRemove(tag, out _);
        }
    }

    private async Task WriteAsync(Stream stream, MsgWriter writer, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await RelayProtocol.SendAsync(stream, writer, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ServeAsync(IReadOnlyList<string> ids, string token, CancellationToken ct)
    {
        // The tunnel is disposed when this method exits, before `RunAsync` clears `_stream`. A
        // concurrent writer may therefore see an `ObjectDisposedException`, which the request
        // methods map to their offline result.
        using var tunnel = await RelayTunnel.OpenAsync(endpoint, ct).ConfigureAwait(false);

        // Hello layout: the opcode, then the protocol version byte, the token, the id count, and
        // each id string in order.
        var hello = new MsgWriter((byte)RelayOpcode.Mailbox)
            .Byte(RelayProtocol.Version)
            .Str(token)
            .Int(ids.Count);
        foreach (var binding in ids)
        {
            hello.Str(binding);

        }

        await RelayProtocol.SendAsync(tunnel.Stream, hello, ct).ConfigureAwait(false);

        MsgReader? answer;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // Null means the relay closed before answering. A relay that stays silent for 20
            // seconds cancels the linked token instead.
            answer = await RelayProtocol.ReceiveAsync(tunnel.Stream, timeout.Token).ConfigureAwait(false)
                ?? throw new IOException(L.T("client.relay.closed"));
        }

        // An `Error` reply becomes a `RelayException`, which `RunAsync` classifies to choose
        // between the long wait and the backoff.
        ThrowIfError(answer);
        if (answer.Opcode != (byte)RelayOpcode.MailboxReady)
        {
            throw new InvalidDataException(L.T("client.relay.unexpected_reply"));
        }

        // Clamped so that a corrupt count never drives a huge loop. For example, -5 reads no ids,
        // and 2,000,000,000 stops after 10,000.
        var count = Math.Clamp(answer.Int(), 0, 10000);
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < count; index++)
        {
            accepted.Add(answer.Str());

        }

        // Order matters: `_accepted` is set before the stream is published and before `_connected`
        // completes. That way `PostAsync`, which checks `Accepts` after waiting, sees the new set.
        _accepted = accepted;
        Volatile.Write(ref _stream, tunnel.Stream);
        using (_sync.EnterScope())
        {
            _connected.TrySetResult();
        }

        ConnectedChanged?.Invoke(true);
        // The first ping fires after one `KeepAlive` period. Disposing the timer on exit stops
        // pings on the old stream.
        using var pinger = new Timer(_ => _ = PingAsync(tunnel.Stream), null, KeepAlive, KeepAlive);

        while (!ct.IsCancellationRequested)
        {
            var message = await RelayProtocol.ReceiveAsync(tunnel.Stream, ct).ConfigureAwait(false);
            if (message is null)
            {
                // A clean close by the relay ends the session normally, so `RunAsync` resets the
                // backoff.
                return;
            }

            // Opcodes with no case are ignored, and so are the two explicit empty cases.
            switch ((RelayOpcode)message.Opcode)
            {
                case RelayOpcode.ChatDelivery:
                    if (RelayControlConnection.ReadMail(message) is { } mail)
                    {
                        Received?.Invoke(mail);
                    }

                    break;
                case RelayOpcode.ChatPosted:
                    var tag = message.Int();
                    var status = (MailStatus)message.Byte();
                    // A reply whose tag has no waiter belongs to a request that already timed out
                    // or finished, and is dropped.
                    if (_pending.TryGetValue(tag, out var waiter))
                    {
                        waiter.TrySetResult(status);
                    }

                    break;
                case RelayOpcode.HostDirectory:
                    var part = (DirectoryPart)message.Byte();
                    var cards = HostJson.Deserialize<HostCard[]>(message.Str()) ?? Array.Empty<HostCard>();
                    Directory?.Invoke(part, cards);
                    break;
                case RelayOpcode.HostInfo:
                    var requestedTag = message.Int();
                    var json = message.Str();
                    if (_profiles.TryGetValue(requestedTag, out var profileWaiter))
                    {
                        profileWaiter.TrySetResult(json.Length == 0 ? null : json);
                    }

                    break;
                case RelayOpcode.WakeResult:
                    var wakeTag = message.Int();
                    var wakeStatus = (WakeStatus)message.Byte();
                    var wakeInventory = message.Int();
                    if (_wakes.TryGetValue(wakeTag, out var wakeWaiter))
                    {
                        wakeWaiter.TrySetResult((wakeStatus, wakeInventory));
                    }

                    break;
                case RelayOpcode.Error:
                    // An `Error` opcode always throws here, ending the session from inside the
                    // loop.
                    ThrowIfError(message);
                    break;
                case RelayOpcode.MailboxReady:
                    break;
                case RelayOpcode.InventoryRequest:
                    break;
            }
        }
    }

    private async Task PingAsync(Stream stream)
    {
        // A zero timeout skips this ping whenever another write holds the lock, so the timer never
        // queues behind a write.
        if (!await _writeLock.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            // Failures are swallowed. A broken stream is noticed by the receive loop in
            // `ServeAsync`.
            await RelayProtocol.SendAsync(stream, new MsgWriter((byte)RelayOpcode.Ping), CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // Casella caduta: chi aspetta una risposta riceve subito l'esito
    // offline, e la UI viene avvisata se la connessione c'era.
    private void Disconnected()
    {
        // The exchange makes only the first caller after a live session see `changed`, so
        // `ConnectedChanged(false)` fires once per connection.
        var changed = Interlocked.Exchange(ref _stream, null) is not null;
        using (_sync.EnterScope())
        {
            if (_connected.Task.IsCompleted)
            {
                // Replaced only if it was completed, so posts waiting through a still-pending
                // instance keep waiting for the next session.
                _connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        // Completing the waiters here makes each request return right away. Each request's
        // `finally` then removes its own entry.
        foreach (var waiting in _pending.Values)
        {
            waiting.TrySetResult(MailStatus.Offline);
        }

        foreach (var waiting in _profiles.Values)
        {
            waiting.TrySetResult(null);
        }

        foreach (var waiting in _wakes.Values)
        {
            waiting.TrySetResult((WakeStatus.Unavailable, 0));
        }

        if (changed)
        {
            ConnectedChanged?.Invoke(false);
        }

    }

    private async Task WaitForWakeAsync(TimeSpan timeout, CancellationToken ct)
    {
        await _wake.WaitAsync(timeout, ct).ConfigureAwait(false);
    }

    private static void ThrowIfError(MsgReader message)
    {
        if (message.Opcode != (byte)RelayOpcode.Error)
        {
            return;
        }

        var code = (RelayError)message.Byte();
        // The error frame carries a code byte followed by a string, and both go to
        // `DescribeError`.
        throw new RelayException(code, RelayProtocol.DescribeError(code, message.Str()));
    }

    /// <summary>Stops the run loop: the wake-up that Reconnect sends finds it disposed.</summary>
    public void Dispose()
    {
        // Set before `Reconnect`, so that the loop condition and the check in `RunAsync` made
        // right after storing `_current` both see it.
        _disposed = true;
        Reconnect();
    }
}
