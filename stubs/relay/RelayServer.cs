// A stand-in for the relay server, for running and testing here. It speaks the relay conversation
// as the clients in CalsaVik.Core speak it, on 127.0.0.1 without TLS, and keeps everything in
// memory; releases and company branding are read from its data folder (releases/, branding/).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using CalsaVik.Core;

namespace CalsaVik.Relay;

public static class Program
{
    /// <summary>Arguments: the port (9443 when none) and the data folder (the current one when none).</summary>
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var parsed) ? parsed : 9443;
        var data = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
        using var relay = new RelayServer(data);
        var bound = relay.Start(port);
        Console.WriteLine($"Relay stand-in listening on 127.0.0.1:{bound} (data: {data}), without TLS.");
        await Task.Delay(Timeout.Infinite);
    }
}

/// <summary>
/// The relay: directory, host registrations and their control connections, joins, presence,
/// operators' mailboxes, updates and branding.
/// </summary>
public sealed class RelayServer(string dataFolder) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Host> _hosts = new();
    private readonly Dictionary<string, string> _tokens = new();
    private readonly Dictionary<string, Join> _tickets = new();
    /// <summary>Branding grant → the operator's company.</summary>
    private readonly Dictionary<string, string> _grants = new();
    private readonly List<Mailbox> _mailboxes = [];
    /// <summary>Letters waiting for their host, and for their operators, by binding id.</summary>
    private readonly Dictionary<string, Queue<Letter>> _toHost = new(), _toOperator = new();
    private TcpListener? _listener;

    /// <summary>Listens on 127.0.0.1 at <paramref name="port"/> (0 = any free one) and returns the bound port.</summary>
    public int Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    /// <summary>Stops listening and ends every connection.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>One connection: its first frame says what it is for.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            client.NoDelay = true;
            var conn = new Conn(client.GetStream(), (IPEndPoint)client.Client.RemoteEndPoint!, (IPEndPoint)client.Client.LocalEndPoint!);
            var ct = _stop.Token;
            try
            {
                var request = await RelayProtocol.ReceiveAsync(conn.Stream, ct);
                if (request is null) return;
                await ((RelayOpcode)request.Opcode switch
                {
                    RelayOpcode.Locate => LocateAsync(conn, request, ct),
                    RelayOpcode.Register => RegisterAsync(conn, request, ct),
                    RelayOpcode.Connect => ConnectAsync(conn, request, ct),
                    RelayOpcode.Join => JoinAsync(conn, request, ct),
                    RelayOpcode.Presence => PresenceAsync(conn, request, ct),
                    RelayOpcode.Mailbox => MailboxAsync(conn, request, ct),
                    RelayOpcode.UpdateCheck => UpdateCheckAsync(conn, request, ct),
                    RelayOpcode.UpdateDownload => UpdateGetAsync(conn, request, ct),
                    RelayOpcode.BrandingRequest => BrandingAsync(conn, request, ct),
                    _ => conn.ErrorAsync(RelayError.BadRequest, ct),
                });
            }
            catch (Exception e) when (e is EndOfStreamException or InvalidDataException or FormatException or ArgumentException)
            {
                try { await conn.ErrorAsync(RelayError.BadRequest, ct); }
                catch (Exception) { /* the peer is gone */ }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
        }
    }

    // -------- Directory --------

    private async Task LocateAsync(Conn conn, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        var kind = (LocateKind)request.Byte();
        var subject = request.Str();
        var machine = RelayProtocol.Sanitize(request.Str(), 96);
        Host? host;
        lock (_gate)
        {
            host = kind == LocateKind.Host ? HostOf(subject) : _hosts.GetValueOrDefault(subject);
            if (kind == LocateKind.Host && machine.Length > 0) host!.Name = machine;
        }
        if (host is null) { await conn.ErrorAsync(RelayError.UnknownId, ct); return; }
        await conn.SendAsync(new MsgWriter((byte)RelayOpcode.Located).Str(host.SessionId)
            .Str(kind == LocateKind.Host ? host.Token : string.Empty)
            .Str(conn.Local.Address.ToString()).Int(conn.Local.Port).Str(string.Empty), ct);
    }

    /// <summary>The host that holds <paramref name="token"/>, or a new one with a fresh session id and token. Under _gate.</summary>
    private Host HostOf(string token)
    {
        if (_tokens.TryGetValue(token, out var known)) return _hosts[known];
        string session;
        do session = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
        while (_hosts.ContainsKey(session));
        var host = new Host(session, RelayProtocol.RandomToken(16));
        _hosts[session] = host;
        _tokens[host.Token] = session;
        return host;
    }

    private async Task PresenceAsync(Conn conn, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        var count = Math.Clamp(request.Int(), 0, RelayProtocol.MaxPresenceQuery);
        var ids = Enumerable.Range(0, count).Select(_ => request.Str()).ToList();
        var reply = new MsgWriter((byte)RelayOpcode.PresenceResult).Int(ids.Count);
        lock (_gate)
        {
            foreach (var id in ids)
            {
                var host = _hosts.GetValueOrDefault(id);
                reply.Str(id).Bool(host?.Control is not null).Str(host?.Name ?? string.Empty);
            }
        }
        await conn.SendAsync(reply, ct);
    }

    // -------- Hosts --------

    private async Task RegisterAsync(Conn conn, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        var token = request.Str();
        var machine = RelayProtocol.Sanitize(request.Str(), 96);
        request.Str();
        var bindings = RelayProtocol.ReadBindings(request);
        var version = request.HasMore ? RelayProtocol.Sanitize(request.Str(), 32) : string.Empty;
        var capabilities = request.HasMore ? (HostCapabilities)request.Int() : HostCapabilities.None;
        Host host;
        var held = new List<(string Binding, Letter Letter)>();
        lock (_gate)
        {
            host = HostOf(token);
            host.Name = machine;
            host.Version = version;
            host.Capabilities = capabilities;
            host.Bindings = bindings;
            host.Address = conn.Remote.Address.ToString();
            host.Control = conn;
            foreach (var binding in bindings)
            {
                if (_toHost.Remove(binding.BindingId, out var queue)) held.AddRange(queue.Select(l => (binding.BindingId, l)));
            }
        }
        await conn.SendAsync(new MsgWriter((byte)RelayOpcode.Assigned).Str(host.SessionId).Str(host.Token), ct);
        foreach (var (binding, letter) in held) await conn.SendAsync(Delivery(binding, letter), ct);
        await PublishAsync(host);
        try
        {
            while (await RelayProtocol.ReceiveAsync(conn.Stream, ct) is { } message)
            {
                await ControlMessageAsync(host, conn, message, ct);
            }
        }
        finally
        {
            lock (_gate)
            {
                if (host.Control == conn)
                {
                    host.Control = null;
                    host.LastSeenUtc = DateTimeOffset.UtcNow;
                }
            }
            await PublishAsync(host);
        }
    }

    /// <summary>A frame on a host's control connection: Ping, Metrics, Inventory or ChatPost.</summary>
    private async Task ControlMessageAsync(Host host, Conn conn, MsgReader message, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        switch ((RelayOpcode)message.Opcode)
        {
            case RelayOpcode.Metrics:
            {
                var metrics = HostMetrics.ReadFrom(message);
                var activity = message.HasMore ? new HostActivity(RelayProtocol.Sanitize(message.Str(), 96), message.Long()) : null;
                lock (_gate)
                {
                    host.Metrics = metrics;
                    host.MetricsUtc = now;
                    if (activity is not null) (host.Activity, host.ActivityUtc) = (activity, now);
                }
                break;
            }
            case RelayOpcode.Inventory:
            {
                var inventory = HostInventory.FromJson(message.Str());
                TaskCompletionSource? waiter;
                lock (_gate)
                {
                    if (inventory is not null) (host.Inventory, host.InventoryUtc) = (inventory, now);
                    waiter = host.InventoryArrived;
                    host.InventoryArrived = null;
                }
                waiter?.TrySetResult();
                break;
            }
            case RelayOpcode.ChatPost:
            {
                var (tag, binding, sealedBytes, transient) = ReadPost(message);
                MailStatus status;
                List<Conn> boxes;
                lock (_gate)
                {
                    boxes = _mailboxes.Where(m => m.Accepted.Contains(binding)).Select(m => m.Conn).ToList();
                    status = !host.Bindings.Any(b => b.BindingId == binding) ? MailStatus.Refused
                        : boxes.Count > 0 ? MailStatus.Delivered
                        : transient ? MailStatus.Offline
                        : Hold(_toOperator, binding, sealedBytes);
                }
                if (status == MailStatus.Delivered)
                {
                    foreach (var box in boxes) await box.TrySendAsync(Delivery(binding, new Letter(sealedBytes, now)));
                }
                await conn.SendAsync(Posted(tag, status), ct);
                break;
            }
        }
    }

    // -------- Sessions --------

    private async Task ConnectAsync(Conn viewer, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        var session = request.Str();
        var binding = request.HasMore ? request.Str() : string.Empty;
        var idToken = request.HasMore ? request.Str() : string.Empty;
        var lang = request.HasMore ? request.Str() : string.Empty;
        byte mode = 0;
        if (request.HasMore)
        {
            request.Bool();
            mode = request.Byte();
        }
        var claims = idToken.Length > 0 ? Claims(idToken) : null;
        Host? host;
        Conn? control;
        lock (_gate)
        {
            host = _hosts.GetValueOrDefault(session);
            control = host?.Control;
        }
        if (host is null || control is null) { await viewer.ErrorAsync(RelayError.UnknownId, ct); return; }
        // A bound join names a binding the host announced, and the token is that binding's user's.
        if (binding.Length > 0 && !(claims is { UserId.Length: > 0 }
                && host.Bindings.Any(b => b.BindingId == binding && b.UserId == claims.UserId)))
        {
            await viewer.ErrorAsync(RelayError.Unauthorized, ct);
            return;
        }

        var grant = string.Empty;
        var ticket = RelayProtocol.RandomToken(16);
        var join = new Join();
        lock (_gate)
        {
            if (claims is { Company.Length: > 0 }) _grants[grant = RelayProtocol.RandomToken(16)] = claims.Company;
            _tickets[ticket] = join;
        }
        try
        {
            await control.SendAsync(new MsgWriter((byte)RelayOpcode.PeerRequest).Str(ticket).Str(viewer.Remote.ToString())
                .Str(binding).Str(claims?.Name ?? string.Empty).Str(lang).Str(grant).Byte(mode), ct);
            Stream hostStream;
            try { hostStream = await join.Host.Task.WaitAsync(TimeSpan.FromSeconds(RelayProtocol.JoinTimeoutSeconds), ct); }
            catch (TimeoutException) { await viewer.ErrorAsync(RelayError.HostTimeout, ct); return; }
            lock (_gate)
            {
                host.LastTechnician = claims?.Name ?? string.Empty;
                host.LastSessionUtc = DateTimeOffset.UtcNow;
            }
            await viewer.SendAsync(new SessionReady(host.Name).ToMessage(), ct);
            await PipeAsync(viewer.Stream, hostStream, ct);
        }
        finally
        {
            lock (_gate) _tickets.Remove(ticket);
            join.Done.TrySetResult();
        }
    }

    /// <summary>The host's connection for a ticket: handed to the waiting viewer, kept open until the session ends.</summary>
    private async Task JoinAsync(Conn conn, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        Join? join;
        lock (_gate) _tickets.Remove(request.Str(), out join);
        if (join is null || !join.Host.TrySetResult(conn.Stream)) { await conn.ErrorAsync(RelayError.BadRequest, ct); return; }
        await join.Done.Task.WaitAsync(ct);
    }

    /// <summary>Copies bytes both ways until either side closes.</summary>
    private static async Task PipeAsync(Stream viewer, Stream host, CancellationToken ct)
    {
        using var end = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var up = viewer.CopyToAsync(host, end.Token);
        var down = host.CopyToAsync(viewer, end.Token);
        await Task.WhenAny(up, down);
        end.Cancel();
        try { await Task.WhenAll(up, down); }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
    }

    private async Task BrandingAsync(Conn conn, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        string? company;
        lock (_gate) _grants.TryGetValue(request.Str(), out company);
        var path = company is null ? null : Path.Combine(dataFolder, "branding", Path.GetFileName(company) + ".json");
        var branding = path is not null && File.Exists(path) ? CompanyBranding.Parse(await File.ReadAllTextAsync(path, ct)) : null;
        await conn.SendAsync(new MsgWriter((byte)RelayOpcode.BrandingResult).Str(branding?.ToJson() ?? string.Empty), ct);
    }

    // -------- Mailboxes --------

    private async Task MailboxAsync(Conn conn, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        var claims = Claims(request.Str());
        var count = request.Int();
        if (count < 0 || count > 10000) throw new InvalidDataException();
        var asked = Enumerable.Range(0, count).Select(_ => request.Str()).ToList();
        if (claims is not { UserId.Length: > 0 }) { await conn.ErrorAsync(RelayError.Unauthorized, ct); return; }

        var box = new Mailbox(conn, new HashSet<string>(StringComparer.Ordinal));
        lock (_gate)
        {
            foreach (var id in asked.Where(id => _hosts.Values.Any(h => h.Bindings.Contains(new HostBinding(id, claims.UserId)))))
            {
                box.Accepted.Add(id);
            }
        }
        var ready = new MsgWriter((byte)RelayOpcode.MailboxReady).Int(box.Accepted.Count);
        foreach (var id in box.Accepted) ready.Str(id);
        await conn.SendAsync(ready, ct);

        // Held letters are taken and the mailbox opened in one step, so none falls in between.
        var held = new List<(string Binding, Letter Letter)>();
        List<HostCard> cards;
        lock (_gate)
        {
            foreach (var id in box.Accepted)
            {
                if (_toOperator.Remove(id, out var queue)) held.AddRange(queue.Select(l => (id, l)));
            }
            _mailboxes.Add(box);
            cards = _hosts.Values.Where(h => Owns(box, h)).Select(Card).ToList();
        }
        try
        {
            foreach (var (binding, letter) in held) await conn.SendAsync(Delivery(binding, letter), ct);
            foreach (var chunk in cards.Chunk(20)) await conn.SendAsync(DirectoryFrame(DirectoryPart.Snapshot, chunk), ct);
            await conn.SendAsync(DirectoryFrame(DirectoryPart.SnapshotEnd, []), ct);
            while (await RelayProtocol.ReceiveAsync(conn.Stream, ct) is { } message)
            {
                await MailboxMessageAsync(box, message, ct);
            }
        }
        finally
        {
            lock (_gate) _mailboxes.Remove(box);
        }
    }

    /// <summary>A frame on an operator's mailbox: ChatPost, HostInfoRequest, WakeRequest, OrgUpdate or Ping.</summary>
    private async Task MailboxMessageAsync(Mailbox box, MsgReader message, CancellationToken ct)
    {
        switch ((RelayOpcode)message.Opcode)
        {
            case RelayOpcode.ChatPost:
            {
                var (tag, binding, sealedBytes, transient) = ReadPost(message);
                Conn? control;
                MailStatus status;
                lock (_gate)
                {
                    control = _hosts.Values.FirstOrDefault(h => h.Control is not null && h.Bindings.Any(b => b.BindingId == binding))?.Control;
                    status = !box.Accepted.Contains(binding) ? MailStatus.Refused
                        : control is not null ? MailStatus.Delivered
                        : transient ? MailStatus.Offline
                        : Hold(_toHost, binding, sealedBytes);
                }
                if (status == MailStatus.Delivered && !await control!.TrySendAsync(Delivery(binding, new Letter(sealedBytes, DateTimeOffset.UtcNow))))
                {
                    status = MailStatus.Offline;
                }
                await box.Conn.SendAsync(Posted(tag, status), ct);
                break;
            }
            case RelayOpcode.HostInfoRequest:
            {
                var (tag, session, refresh) = (message.Int(), message.Str(), message.Bool());
                // Answered apart, so waiting for a fresh inventory does not hold up the mailbox.
                _ = Task.Run(() => AnswerProfileAsync(box, tag, session, refresh, ct));
                break;
            }
            case RelayOpcode.WakeRequest:
            {
                var (tag, session) = (message.Int(), message.Str());
                var (status, count) = await WakeAsync(box, session);
                await box.Conn.SendAsync(new MsgWriter((byte)RelayOpcode.WakeResult).Int(tag).Byte((byte)status).Int(count), ct);
                break;
            }
            case RelayOpcode.OrgUpdate:
            {
                var (tag, session) = (message.Int(), message.Str());
                var org = new HostOrg(message.Str(), message.Str(), message.Str(), message.Str()).Clean();
                Host? host;
                lock (_gate)
                {
                    host = OwnHost(box, session);
                    if (host is not null) host.Org = org;
                }
                await box.Conn.SendAsync(Posted(tag, host is null ? MailStatus.Refused : MailStatus.Delivered), ct);
                if (host is not null) await PublishAsync(host);
                break;
            }
        }
    }

    /// <summary>HostInfo from the last metrics and inventory; with <paramref name="refresh"/> the host is asked for its inventory first.</summary>
    private async Task AnswerProfileAsync(Mailbox box, int tag, string session, bool refresh, CancellationToken ct)
    {
        Conn? control = null;
        TaskCompletionSource? arrived = null;
        lock (_gate)
        {
            if (refresh && OwnHost(box, session) is { Control: { } online } host)
            {
                control = online;
                arrived = host.InventoryArrived ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
        try
        {
            if (control is not null && await control.TrySendAsync(new MsgWriter((byte)RelayOpcode.InventoryRequest)))
            {
                try { await arrived!.Task.WaitAsync(TimeSpan.FromSeconds(5), ct); }
                catch (TimeoutException) { }
            }
        }
        catch (OperationCanceledException) { return; }
        string json;
        lock (_gate) json = OwnHost(box, session) is { } host ? HostJson.Serialize(Profile(host)) : string.Empty;
        await box.Conn.TrySendAsync(new MsgWriter((byte)RelayOpcode.HostInfo).Int(tag).Str(json));
    }

    /// <summary>
    /// Orders an online host on the target's network to wake it, one order per network card with
    /// a MAC and an IPv4 address in the target's last inventory.
    /// </summary>
    private async Task<(WakeStatus Status, int Count)> WakeAsync(Mailbox box, string session)
    {
        var orders = new List<(Conn Helper, WakeOrder Order)>();
        lock (_gate)
        {
            var target = OwnHost(box, session);
            if (target is null) return (WakeStatus.Refused, 0);
            if (target.Control is not null) return (WakeStatus.Online, 0);
            var cards = (target.Inventory?.Networks ?? []).Where(n => WakeOnLan.ParseMac(n.Mac) is not null && Network(n.Address) is not null).ToList();
            if (cards.Count == 0) return (WakeStatus.NoAddress, 0);
            foreach (var card in cards)
            {
                var network = Network(card.Address);
                var helper = _hosts.Values.FirstOrDefault(h => h != target && h.Control is not null
                    && h.Capabilities.HasFlag(HostCapabilities.Wake)
                    && (h.Inventory?.Networks ?? []).Any(n => Network(n.Address) == network));
                if (helper is not null) orders.Add((helper.Control!, new WakeOrder(target.Name, card.Mac, network + ".255")));
            }
        }
        if (orders.Count == 0) return (WakeStatus.NoHelper, 0);
        var sent = 0;
        foreach (var (helper, order) in orders)
        {
            if (await helper.TrySendAsync(order.WriteTo(new MsgWriter((byte)RelayOpcode.Wake)))) sent++;
        }
        return sent > 0 ? (WakeStatus.Sent, sent) : (WakeStatus.Unavailable, 0);
    }

    /// <summary>The first three parts of an IPv4 address ("192.168.1"); null for anything else.</summary>
    private static string? Network(string address) =>
        IPAddress.TryParse(address, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
            ? string.Join('.', ip.GetAddressBytes().Take(3))
            : null;

    /// <summary>Sends the host's card to the open mailboxes that hold one of its bindings.</summary>
    private async Task PublishAsync(Host host)
    {
        List<Conn> boxes;
        HostCard card;
        lock (_gate)
        {
            boxes = _mailboxes.Where(m => Owns(m, host)).Select(m => m.Conn).ToList();
            card = Card(host);
        }
        foreach (var box in boxes) await box.TrySendAsync(DirectoryFrame(DirectoryPart.Update, [card]));
    }

    private static bool Owns(Mailbox box, Host host) => host.Bindings.Any(b => box.Accepted.Contains(b.BindingId));

    /// <summary>The host of <paramref name="session"/> when the mailbox holds one of its bindings. Under _gate.</summary>
    private Host? OwnHost(Mailbox box, string session) =>
        _hosts.GetValueOrDefault(session) is { } host && Owns(box, host) ? host : null;

    /// <summary>Keeps a letter for later, up to ChatMailbox.MaxPending per binding. Under _gate.</summary>
    private static MailStatus Hold(Dictionary<string, Queue<Letter>> held, string binding, byte[] sealedBytes)
    {
        if (!held.TryGetValue(binding, out var queue)) held[binding] = queue = new();
        if (queue.Count >= ChatMailbox.MaxPending) return MailStatus.Full;
        queue.Enqueue(new Letter(sealedBytes, DateTimeOffset.UtcNow));
        return MailStatus.Held;
    }

    private static HostCard Card(Host host) => new()
    {
        SessionId = host.SessionId,
        Name = host.Name,
        Online = host.Control is not null,
        Org = host.Org,
        User = host.Activity?.User ?? string.Empty,
        IdleSeconds = host.Activity?.IdleSeconds ?? -1,
        ActivityUtc = host.ActivityUtc,
        LastTechnician = host.LastTechnician,
        LastSessionUtc = host.LastSessionUtc,
        Os = host.Metrics?.OsDescription ?? host.Inventory?.OsName ?? string.Empty,
        Version = host.Version,
        PreviewEnabled = host.Inventory?.PreviewEnabled ?? false,
        ActivityShared = host.Inventory?.ActivityShared ?? false,
    };

    private static HostProfile Profile(Host host) => new()
    {
        Card = Card(host),
        Inventory = host.Inventory,
        InventoryUtc = host.InventoryUtc,
        Metrics = host.Metrics,
        MetricsUtc = host.MetricsUtc,
        PublicAddress = host.Address,
        LastSeenUtc = host.Control is not null ? DateTimeOffset.UtcNow : host.LastSeenUtc,
    };

    private static MsgWriter Delivery(string binding, Letter letter) =>
        new MsgWriter((byte)RelayOpcode.ChatDelivery).Str(binding).Long(letter.SentUtc.ToUnixTimeMilliseconds()).Blob(letter.Sealed);

    private static MsgWriter Posted(int tag, MailStatus status) =>
        new MsgWriter((byte)RelayOpcode.ChatPosted).Int(tag).Byte((byte)status);

    private static MsgWriter DirectoryFrame(DirectoryPart part, IEnumerable<HostCard> cards) =>
        new MsgWriter((byte)RelayOpcode.HostDirectory).Byte((byte)part).Str(HostJson.Serialize(cards.ToArray()));

    /// <summary>A post: tag, binding id, sealed letter and the optional transient flag.</summary>
    private static (int Tag, string Binding, byte[] Sealed, bool Transient) ReadPost(MsgReader message) =>
        (message.Int(), message.Str(), RelayProtocol.ReadBlob(message, ChatMailbox.MaxSealed), message.HasMore && message.Bool());

    private static PlankClaims? Claims(string idToken)
    {
        try { return PlankClaims.Parse(idToken); }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or ArgumentException) { return null; }
    }

    // -------- Updates --------

    private async Task UpdateCheckAsync(Conn conn, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        var product = request.Str();
        var asked = AppUpdate.Normalize(Version.Parse(request.Str()));
        var release = Release();
        var newer = release is { } r && r.Manifest.ParsedVersion > asked && r.Manifest.For(product) is not null;
        await conn.SendAsync(new MsgWriter((byte)RelayOpcode.UpdateInfo)
            .Str(newer ? release!.Value.Signed.Manifest : string.Empty)
            .Str(newer ? release!.Value.Signed.Signature : string.Empty), ct);
    }

    private async Task UpdateGetAsync(Conn conn, MsgReader request, CancellationToken ct)
    {
        request.Byte();
        var (product, sha256) = (request.Str(), request.Str());
        var file = Release()?.Manifest.Files.FirstOrDefault(f =>
            string.Equals(f.Product, product, StringComparison.OrdinalIgnoreCase)
            && string.Equals(f.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
        var path = file is null ? null : Path.Combine(dataFolder, "releases", file.Name);
        if (path is null || !File.Exists(path)) { await conn.ErrorAsync(RelayError.BadRequest, ct); return; }
        await using var data = File.OpenRead(path);
        await conn.SendAsync(new MsgWriter((byte)RelayOpcode.UpdateData).Long(data.Length), ct);
        await data.CopyToAsync(conn.Stream, ct);
    }

    /// <summary>The release published in releases/, or null when there is none.</summary>
    private (SignedRelease Signed, UpdateManifest Manifest)? Release()
    {
        var path = Path.Combine(dataFolder, "releases", SignedRelease.FileName);
        if (!File.Exists(path)) return null;
        var signed = SignedRelease.FromJson(File.ReadAllText(path));
        return (signed, signed.ReadUnverified());
    }

    // -------- State --------

    /// <summary>One accepted connection, with its writes kept whole.</summary>
    private sealed class Conn(Stream stream, IPEndPoint remote, IPEndPoint local)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public Stream Stream => stream;
        public IPEndPoint Remote => remote;
        public IPEndPoint Local => local;

        public async Task SendAsync(MsgWriter writer, CancellationToken ct)
        {
            await _writeLock.WaitAsync(ct);
            try { await RelayProtocol.SendAsync(stream, writer, ct); }
            finally { _writeLock.Release(); }
        }

        /// <summary>Sends to a peer that may have gone; false when it has.</summary>
        public async Task<bool> TrySendAsync(MsgWriter writer)
        {
            try { await SendAsync(writer, CancellationToken.None); return true; }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { return false; }
        }

        public async Task ErrorAsync(RelayError error, CancellationToken ct)
        {
            await _writeLock.WaitAsync(ct);
            try { await RelayProtocol.SendErrorAsync(stream, error, string.Empty, ct); }
            finally { _writeLock.Release(); }
        }
    }

    /// <summary>A host the directory issued, online while it has a control connection.</summary>
    private sealed class Host(string sessionId, string token)
    {
        public string SessionId => sessionId;
        public string Token => token;
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public HostCapabilities Capabilities { get; set; }
        public IReadOnlyList<HostBinding> Bindings { get; set; } = [];
        public Conn? Control { get; set; }
        public HostMetrics? Metrics { get; set; }
        public DateTimeOffset? MetricsUtc { get; set; }
        public HostActivity? Activity { get; set; }
        public DateTimeOffset? ActivityUtc { get; set; }
        public HostInventory? Inventory { get; set; }
        public DateTimeOffset? InventoryUtc { get; set; }
        public TaskCompletionSource? InventoryArrived { get; set; }
        public HostOrg Org { get; set; } = new();
        public string LastTechnician { get; set; } = string.Empty;
        public DateTimeOffset? LastSessionUtc { get; set; }
        public DateTimeOffset? LastSeenUtc { get; set; }
    }

    /// <summary>A viewer waiting for the host to join with its ticket.</summary>
    private sealed class Join
    {
        public TaskCompletionSource<Stream> Host { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed record Mailbox(Conn Conn, HashSet<string> Accepted);

    private sealed record Letter(byte[] Sealed, DateTimeOffset SentUtc);
}
