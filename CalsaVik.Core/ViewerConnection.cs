using System.Net.Sockets;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

public sealed class ViewerConnection : IDisposable
{
    private readonly RelayTunnel _tunnel;
    private readonly SecureChannel _channel;
    private readonly System.Threading.Timer _keepAlive;
    private readonly FileSender _files;
    private readonly FileReceiver _downloads;
    private readonly CancellationTokenSource _cts = new();
    private int _nextListRequest;
    private int _nextCommand;
    private long _bytesReceived;
    private int _disposed;

    private ViewerConnection(
        RelayTunnel tunnel,
        SecureChannel channel,
        string sessionId,
        SessionReady ready,
        DateTimeOffset readyUtc,
        string relayHost,
        bool bound,
        SessionMode mode)
    {
        _tunnel = tunnel;
        _channel = channel;
        SessionId = sessionId;
        Mode = mode;
        HostName = ready.HostName;
        LimitNotice = ready.Notice;
        EndsAtUtc = ready.MaxDuration.HasValue
            ? readyUtc + ready.MaxDuration.Value
            : null;
        RelayHost = relayHost;
        IsBound = bound;
        _files = new FileSender(
            (payload, ct) => channel.SendAsync(payload, ct),
            null,
            Localization.Lang.It);
        _files.ProgressChanged += (progress, eta) => TransferChanged?.Invoke(progress, eta);
        _downloads = new FileReceiver(
            (payload, ct) => channel.SendAsync(payload, ct),
            TransferChannel.Download,
            DownloadFolder,
            Localization.Lang.It);
        _downloads.ProgressChanged += (progress, eta) => DownloadChanged?.Invoke(progress, eta);

        // Pings every 4 seconds on a pool thread, starting 4 seconds after construction; Post
        // drops them once the connection is cancelled.
        _keepAlive = new System.Threading.Timer(_ => Post(new MsgWriter(MsgType.Ping)), null, 4000, 4000);
    }

    public string SessionId { get; }
    public string HostName { get; }
    public HostDetails? Details { get; private set; }
    public string RelayHost { get; }
    public bool IsBound { get; }
    public SessionMode Mode { get; }
    public string? LimitNotice { get; }
    public DateTimeOffset? EndsAtUtc { get; }

    /// <summary>Received bytes. Read on the UI thread while the receive loop updates them on the network thread.</summary>
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public static string DownloadFolder
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var downloads = Path.Combine(home, "Downloads");
            // Falls back to the user profile folder when there is no Downloads folder; the folder
            // is not created here.
            return Path.Combine(Directory.Exists(downloads) ? downloads : home, "CalsaVik");
        }
    }

    public event Action<PixelSize, int, int, int>? ScreenInfoReceived;
    public event Action<List<(int Position, byte[] Data)>>? TilesReceived;
    public event Action<bool>? InputPolicyChanged;
    public event Action<string>? InfoReceived;
    public event Action<TransferProgress, TimeSpan?>? TransferChanged;
    public event Action<TransferProgress, TimeSpan?>? DownloadChanged;
    public event Action<RemoteListing>? ListingReceived;
    public event Action<HostFeatures>? FeaturesReceived;
    public event Action<InstallState, string>? InstallStatusReceived;
    public event Action<BindGrant>? BindGranted;
    public event Action<string>? Closed;
    public event Action<ChatEntry>? ChatReceived;
    public event Action<SystemSnapshot>? SystemSnapshotReceived;
    public event Action<int, bool, string>? ProcessResultReceived;
    public event Action<int, bool, string>? CommandOutputReceived;
    public event Action<CommandResult>? CommandExited;

    public static Task<ViewerConnection> ConnectAsync(
        RelayEndpoint endpoint, string sessionId, string pin, CancellationToken ct) =>
        OpenAsync(endpoint, sessionId, pin, null, ct);

    public static Task<ViewerConnection> ConnectAsync(
        RelayEndpoint endpoint, string sessionId, string pin, string? idToken, CancellationToken ct) =>
        OpenAsync(endpoint, sessionId, pin, new BoundAccess(string.Empty, idToken), ct);

    public static Task<ViewerConnection> ConnectBoundAsync(
        RelayEndpoint endpoint, string sessionId, BoundAccess access, string secret, CancellationToken ct, SessionMode mode = SessionMode.Screen) =>
        OpenAsync(endpoint, sessionId, secret, access, ct, mode);

    private static async Task<ViewerConnection> OpenAsync(
        RelayEndpoint endpoint, string sessionId, string secret, BoundAccess? access, CancellationToken ct, SessionMode mode = SessionMode.Screen)
    {
        var relay = await ResolveRelayAsync(endpoint, sessionId, ct).ConfigureAwait(false);
        var (tunnel, ready) = await RelayControlConnection.RequestSessionAsync(
            relay, sessionId, access, CurrentLang.Announced, ct, mode).ConfigureAwait(false);
        // Taken as soon as the relay reports ready and before the handshake, so the handshake time
        // counts against the session's maximum duration.
        var readyUtc = DateTimeOffset.UtcNow;
        try
        {
            // Linked to the caller's token, so cancelling the caller still stops the handshake,
            // and the handshake gets at most 60 seconds.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            var channel = await SecureChannel.ConnectAsync(
                tunnel.Stream, secret, timeout.Token).ConfigureAwait(false);
            RecentHosts.Remember(sessionId, relay.Host);
            return new ViewerConnection(
                tunnel, channel, sessionId, ready, readyUtc, relay.Host,
                access is { BindingId.Length: > 0 }, mode);
        }
        catch
        {
            tunnel.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Kept apart from connecting so callers can subscribe first; every event is raised on a pool
    /// thread, not the UI thread.
    /// </summary>
    public void Start() => _ = Task.Run(ReceiveLoopAsync);

    private static async Task<RelayEndpoint> ResolveRelayAsync(
        RelayEndpoint directory, string sessionId, CancellationToken ct)
    {
        try
        {
            var assignment = await RelayDirectory.LocateSessionAsync(directory, sessionId, ct).ConfigureAwait(false);
            return assignment.Apply(directory);
        }
        catch (RelayException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException or OperationCanceledException)
        {
            // Uses the relay last recorded for this session; an empty result means none is known,
            // and the original error is rethrown.
            var home = RecentHosts.RelayOf(sessionId);
            if (home.Length == 0) throw;
            return directory.At(home);
        }
    }

    // Receive loop.
    private async Task ReceiveLoopAsync()
    {
        var reason = L.T("core.viewer.connection_closed");
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var payload = await _channel.ReceiveAsync(_cts.Token).ConfigureAwait(false);
                // A null payload means the channel ended; the default reason is reported.
                if (payload is null) break;
                // Counted before parsing, so payloads of unknown types, which the switch skips,
                // are still included.
                Interlocked.Add(ref _bytesReceived, payload.Length);
                var reader = new MsgReader(payload);
                // Fields are read in argument order, which C# evaluates left to right, so argument
                // order must match the wire order.
                switch (reader.Type)
                {
                    case MsgType.ScreenInfo:
                        {
                            var w = reader.Int();
                            var h = reader.Int();
                            ScreenInfoReceived?.Invoke(
                                new PixelSize(w, h),
                                reader.Int(), reader.Int(), reader.Int());
                            break;
                        }
                    case MsgType.TileBatch:
                        {
                            var count = reader.Int();
                            // The count comes from the peer; a negative value throws, which ends
                            // the loop with that message as the reason.
                            var tiles = new List<(int, byte[])>(count);
                            for (var i = 0; i < count; i++)
                            {
                                var position = reader.Int();
                                // Each tile is a position followed by a length and that many
                                // bytes.
                                tiles.Add((position, reader.Raw(reader.Int())));
                            }
                            TilesReceived?.Invoke(tiles);
                            break;
                        }
                    case MsgType.InputPolicy:
                        InputPolicyChanged?.Invoke(reader.Bool());
                        break;
                    case MsgType.Info:
                        InfoReceived?.Invoke(reader.Str());
                        break;
                    case MsgType.FileProgress:
                        _files.OnProgressAck(reader.Int(), reader.Long());
                        break;
                    case MsgType.FileDone:
                        _files.OnDone(reader.Int(), reader.Bool(), reader.Str());
                        break;
                    case MsgType.ListResponse:
                        ListingReceived?.Invoke(ReadListing(reader));
                        break;
                    case MsgType.DownloadStart:
                    case MsgType.DownloadChunk:
                    case MsgType.DownloadEnd:
                    case MsgType.DownloadCancel:
                        // Awaited inline, so the next message is not read until this one is
                        // handled, which keeps download messages in order.
                        await _downloads.HandleAsync(reader, _cts.Token).ConfigureAwait(false);
                        break;
                    case MsgType.HostHello:
                        var features = (HostFeatures)reader.Byte();
                        // The trailing fields are optional: Details stays null when only the
                        // feature byte arrives, and the second string defaults to empty.
                        if (reader.HasMore) Details = new HostDetails(reader.Str(), reader.HasMore ? reader.Str() : string.Empty);
                        // Raised after Details is set, so handlers can already read it.
                        FeaturesReceived?.Invoke(features);
                        break;
                    case MsgType.InstallStatus:
                        InstallStatusReceived?.Invoke((InstallState)reader.Byte(), reader.Str());
                        break;
                    case MsgType.BindGranted:
                        BindGranted?.Invoke(new BindGrant(reader.Str(), reader.Str(), reader.Str(), reader.Str()));
                        break;
                    case MsgType.ChatMessage:
                        {
                            var sender = RelayProtocol.Sanitize(reader.Str(), 96);
                            var text = ChatText.Clean(reader.Str());
                            // The flag is optional and reads as false when absent.
                            var flag = reader.HasMore && reader.Bool();
                            // Messages that are empty after cleaning are dropped; the timestamp is
                            // local receive time.
                            if (text.Length > 0)
                                ChatReceived?.Invoke(new ChatEntry(DateTimeOffset.Now, sender, text, flag));
                            break;
                        }
                    case MsgType.SystemSnapshot:
                        SystemSnapshotReceived?.Invoke(SystemSnapshot.ReadFrom(reader));
                        break;
                    case MsgType.ProcessResult:
                        ProcessResultReceived?.Invoke(reader.Int(), reader.Bool(), RelayProtocol.Sanitize(reader.Str(), 400));
                        break;
                    case MsgType.CommandOutput:
                        {
                            var commandId = reader.Int();
                            var isError = reader.Bool();
                            CommandOutputReceived?.Invoke(commandId, isError, reader.Str());
                            break;
                        }
                    case MsgType.CommandExit:
                        CommandExited?.Invoke(new CommandResult(
                            reader.Int(), (CommandOutcome)reader.Byte(), reader.Int(),
                            TimeSpan.FromMilliseconds(reader.Long()), reader.Bool(),
                            RelayProtocol.Sanitize(reader.Str(), 600)));
                        break;
                    case MsgType.Bye:
                        reason = reader.Str();
                        // Returns instead of breaking, so Closed is raised once with the host's
                        // reason.
                        Closed?.Invoke(reason);
                        return;
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { reason = ex.Message; }
        Closed?.Invoke(reason);
    }

    private static RemoteListing ReadListing(MsgReader reader)
    {
        // The request id is read past, so a listing is not matched to the request that asked for
        // it.
        reader.Int();
        var path = reader.Str();
        var parent = reader.Str();
        var error = reader.Str();
        var count = reader.Int();
        var entries = new List<RemoteEntry>(count);
        for (var i = 0; i < count; i++)
        {
            var name = reader.Str();
            var full = reader.Str();
            var directory = reader.Bool();
            var size = reader.Long();
            // Seconds since the Unix epoch, shown in local time.
            var modified = DateTimeOffset.FromUnixTimeSeconds(reader.Long()).ToLocalTime();
            entries.Add(new RemoteEntry(name, full, directory, size, modified));
        }
        return new RemoteListing(
            path, string.IsNullOrEmpty(parent) ? null : parent, entries, string.IsNullOrEmpty(error) ? null : error);
    }

    // Viewer-to-host messages.
    public void SendMouseMove(int x, int y) =>
        Post(new MsgWriter(MsgType.MouseMove).Int(x).Int(y));

    public void SendMouseButton(byte button, bool down) =>
        Post(new MsgWriter(MsgType.MouseButton).Byte(button).Bool(down));

    public void SendWheel(int delta, bool horizontal) =>
        Post(new MsgWriter(MsgType.MouseWheel).Int(delta).Bool(horizontal));

    public void SendKey(int virtualKey, int scanCode, bool extended, bool down) =>
        Post(new MsgWriter(MsgType.KeyEvent).Int(virtualKey).Int(scanCode).Bool(extended).Bool(down));

    public void SendReleaseAll() => Post(new MsgWriter(MsgType.ReleaseAllKeys));

    public void SendQuality(CaptureProfile profile) =>
        Post(new MsgWriter(MsgType.SetQuality).Int(profile.ScalePercent).Int(profile.JpegQuality).Int(profile.Fps));

    public void SendBye(string reason) => Post(new MsgWriter(MsgType.Bye).Str(reason));

    public void SendIdentity(ViewerIdentity identity) =>
        Post(new MsgWriter(MsgType.ViewerHello).Str(identity.UserId).Str(identity.Name));

    public void SendInstallRequest() => Post(new MsgWriter(MsgType.InstallRequest));

    /// <summary>
    /// Returns the cleaned text so the caller can show what was actually sent; an empty result
    /// means nothing was sent.
    /// </summary>
    public string SendChat(string text)
    {
        var clean = ChatText.Clean(text);
        if (clean.Length > 0) Post(new MsgWriter(MsgType.ChatMessage).Str(clean));
        return clean;
    }

    public void RequestSystemSnapshot() => Post(new MsgWriter(MsgType.SystemRequest));

    public void EndProcess(int processId, string name) =>
        Post(new MsgWriter(MsgType.EndProcess).Int(processId).Str(name));

    public int RunCommand(CommandShell shell, string text, TimeSpan timeout)
    {
        // Ids start at 1 for each connection and are returned so the caller can match output and
        // cancel the command.
        var id = Interlocked.Increment(ref _nextCommand);
        Post(new MsgWriter(MsgType.CommandRun)
            .Int(id)
            .Byte((byte)shell)
            .Str(CommandRunner.Normalize(text))
            .Int((int)Math.Clamp(timeout.TotalSeconds, 1d, CommandRunner.MaxTimeout.TotalSeconds)));
        return id;
    }

    public void CancelCommand(int id) => Post(new MsgWriter(MsgType.CommandCancel).Int(id));

    public void SendSecureAttention() => Post(new MsgWriter(MsgType.SecureAttention));

    public void SendFiles(IEnumerable<string> paths) => _files.Enqueue(paths);

    /// <summary>Cancels the current transfer of this connection alone.</summary>
    public void CancelCurrentTransfer() => _files.CancelCurrent();

    public int PendingTransfers => _files.PendingCount;

    /// <summary>
    /// A null path is sent as an empty string.
    /// </summary>
    public void RequestListing(string? path) =>
        Post(new MsgWriter(MsgType.ListRequest).Int(Interlocked.Increment(ref _nextListRequest)).Str(path ?? string.Empty));

    public void RequestDownload(string remotePath) =>
        Post(new MsgWriter(MsgType.DownloadRequest).Str(remotePath));

    public void CancelDownload() => Post(new MsgWriter(MsgType.DownloadCancel).Int(0));

    /// <summary>
    /// Dropped once cancelled; the writer is disposed on both paths.
    /// </summary>
    private void Post(MsgWriter writer)
    {
        if (_cts.IsCancellationRequested)
        {
            writer.Dispose();
            return;
        }
        var payload = writer.ToArray();
        writer.Dispose();
        // Not awaited; a failed send surfaces only through the receive loop ending.
        _ = SendSafeAsync(payload);
    }

    private async Task SendSafeAsync(byte[] payload)
    {
        try { await _channel.SendAsync(payload, _cts.Token).ConfigureAwait(false); }
        catch { /* The receive loop reports the termination reason. */ }
    }

    /// <summary>Safe to call multiple times.</summary>
    public void Dispose()
    {
        // Exchange lets only the first call through, even when calls race.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancel first so the receive loop, pending sends and new Posts stop before the parts they
        // use are disposed.
        _cts.Cancel();
        _keepAlive.Dispose();
        _files.Dispose();
        _downloads.Dispose();
        _channel.Dispose();
        // Released after the channel, which runs over the tunnel's stream.
        _tunnel.Dispose();
        _cts.Dispose();
    }
}
