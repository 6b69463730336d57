/*
 * Runs the relay clients end to end against a RelayServer started in the process on a loopback
 * port the system picks, with TLS off. Each test instance gets its own temp data folder, which is
 * also the config home and host identity folder, plus a 60-second cancellation source. Background
 * loops go into _running so DisposeAsync can cancel them, stop the server and wait before deleting
 * the folder. StartHostAsync stands up a full host with agent and session server, RegisterAsync a
 * host made of a control connection alone, and the tests then act as viewer, mailbox or updater.
 */
using System.Security.Cryptography;
using CalsaVik.Core;
using CalsaVik.Relay;

namespace CalsaVik.Tests;

/// <summary>The clients' relay jobs, against the relay stand-in started in the test.</summary>
public sealed class RelayTests : IAsyncLifetime
{
    private const string Pin = "123456";
    /// <summary>
    /// Binding b1 for user u1; its Secret both seals mailbox letters and lets a bound viewer
    /// connect.
    /// </summary>
    private static readonly BoundOperator Bound = new("b1", "u1", "Operator", "secret-b1");

    /// <summary>
    /// Holds the server's data, the config home and the host identity; DisposeAsync deletes it.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("calsavik-relay-").FullName;
    /// <summary>
    /// Saved so DisposeAsync can restore the process-wide variable.
    /// </summary>
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// Caps every wait in a test at 60 seconds, so a lost message fails the test instead of hanging
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _ct = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Loops started by tests; DisposeAsync waits for them after cancelling.
    /// </summary>
    private readonly List<Task> _running = [];
    private RelayServer _server = null!;
    private RelayEndpoint _relay = null!;

    public Task InitializeAsync()
    {
        // Host identity and the viewer's recent hosts are written under the temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _data);
        // HostIdentity.Folder is static, so it is pointed at the temp folder before any host
        // starts.
        HostIdentity.Folder = Path.Combine(_data, "host");
        _server = new RelayServer(_data);
        // Start(0) lets the system choose the port, and its result is used as the port clients
        // dial.
        _relay = new RelayEndpoint("127.0.0.1", _server.Start(0), UseTls: false);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Cancel first so loops can end, then stop the server; the five-second limit keeps a stuck
        // loop from blocking cleanup.
        _ct.Cancel();
        _server.Dispose();
        await Task.WhenAny(Task.WhenAll(_running), Task.Delay(5000));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public async Task ViewerReachesTheHostWithSessionIdAndPin()
    {
        var (server, _, session) = await StartHostAsync();
        // RunContinuationsAsynchronously keeps an event raised on a relay thread from running the
        // test's continuation inline on that thread.
        var chat = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.ChatReceived += (_, entry) => chat.TrySetResult(entry.Text);

        using var viewer = await ViewerConnection.ConnectAsync(_relay, session, Pin, _ct.Token);
        // Chat is sent only after the features message arrives, which shows the session is up;
        // handlers are attached before Start so that message cannot be missed.
        var hello = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.FeaturesReceived += _ => hello.TrySetResult();
        viewer.Start();
        await hello.Task.WaitAsync(_ct.Token);
        viewer.SendChat("ciao");
        Assert.Equal("ciao", await chat.Task.WaitAsync(_ct.Token));
    }

    [Fact]
    public async Task BoundOperatorConnectsWithTheBindingSecretOnly()
    {
        var (_, _, session) = await StartHostAsync();

        // The token's user must match the binding's user: u1 connects and the viewer is marked
        // bound, while a token for u2 with the same secret is refused as Unauthorized.
        using var viewer = await ViewerConnection.ConnectBoundAsync(
            _relay, session, new BoundAccess(Bound.BindingId, Token(Bound.UserId)), Bound.Secret, _ct.Token);
        Assert.True(viewer.IsBound);

        var other = await Assert.ThrowsAsync<RelayException>(() => ViewerConnection.ConnectBoundAsync(
            _relay, session, new BoundAccess(Bound.BindingId, Token("u2")), Bound.Secret, _ct.Token));
        Assert.Equal(RelayError.Unauthorized, other.Error);
    }

    [Fact]
    public async Task DirectoryKeepsAHostsSessionAndRefusesUnknownOnes()
    {
        // An empty token asks for a new entry; passing back the returned token gets the same
        // session id.
        var first = await RelayDirectory.LocateHostAsync(_relay, "", "pc", _ct.Token);
        var again = await RelayDirectory.LocateHostAsync(_relay, first.Token, "pc", _ct.Token);
        Assert.Equal(first.SessionId, again.SessionId);
        // Locating a session on this relay gives a result that, applied to the same endpoint,
        // leaves it unchanged.
        Assert.Equal(_relay, (await RelayDirectory.LocateSessionAsync(_relay, first.SessionId, _ct.Token)).Apply(_relay));

        // An id the directory never issued is refused as UnknownId.
        var unknown = await Assert.ThrowsAsync<RelayException>(() => RelayDirectory.LocateSessionAsync(_relay, "000000000", _ct.Token));
        Assert.Equal(RelayError.UnknownId, unknown.Error);
        // Known but not registered: nobody to join.
        var offline = await Assert.ThrowsAsync<RelayException>(() => ViewerConnection.ConnectAsync(_relay, first.SessionId, Pin, _ct.Token));
        Assert.Equal(RelayError.UnknownId, offline.Error);
    }

    [Fact]
    public async Task LettersTravelBetweenMailboxAndHost()
    {
        var (server, agent, session) = await StartHostAsync();
        var atHost = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.MailReceived += (_, text) => atHost.TrySetResult(text);
        // The mailbox is given a token function for u1 and the single binding b1 to follow.
        using var mailbox = new MailboxClient(_relay, _ => Task.FromResult(Token(Bound.UserId)), () => [Bound.BindingId]);
        var atOperator = new TaskCompletionSource<MailItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        mailbox.Received += item => atOperator.TrySetResult(item);
        var directory = new TaskCompletionSource<IReadOnlyList<HostCard>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first snapshot of the directory is captured; it lists exactly the one host
        // started above.
        mailbox.Directory += (part, cards) => { if (part == DirectoryPart.Snapshot) directory.TrySetResult(cards); };
        _running.Add(mailbox.RunAsync(_ct.Token));

        // Sealed toward the host so the host side can open it; the reply is sealed the other way,
        // hence Open with false.
        var letter = ChatMailbox.Seal(Bound.Secret, Bound.BindingId, true, "ciao host");
        Assert.Equal(MailStatus.Delivered, await mailbox.PostAsync(Bound.BindingId, letter, _ct.Token));
        Assert.Equal("ciao host", await atHost.Task.WaitAsync(_ct.Token));
        Assert.Equal(MailStatus.Delivered, await agent.SendAsync("ciao operatore", _ct.Token));
        var item = await atOperator.Task.WaitAsync(_ct.Token);
        Assert.Equal("ciao operatore", ChatMailbox.Open(Bound.Secret, item.BindingId, false, item.Sealed)?.Text);
        Assert.Equal(session, Assert.Single(await directory.Task.WaitAsync(_ct.Token)).SessionId);

        // Presence answers in the order asked: the running host is online, the id never issued is
        // offline.
        var presence = await RelayControlConnection.QueryPresenceAsync(_relay, [session, "000000000"], _ct.Token);
        Assert.Equal([true, false], presence.Select(p => p.Online));
    }

    [Fact]
    public async Task WakeIsOrderedFromAHostOnTheTargetsNetwork()
    {
        // Both hosts register under binding b1 with 127.0.0.x addresses; helper stays connected to
        // receive the wake order for target.
        var target = await RegisterAsync("target", Inventory("127.0.0.5", "00-11-22-33-44-55"));
        using var helper = await RegisterAsync("helper", Inventory("127.0.0.9", "00-11-22-33-44-66"));
        var order = new TaskCompletionSource<WakeOrder>(TaskCreationOptions.RunContinuationsAsynchronously);
        helper.WakeRequested += wake => order.TrySetResult(wake);
        using var mailbox = new MailboxClient(_relay, _ => Task.FromResult(Token(Bound.UserId)), () => [Bound.BindingId]);
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var gone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        mailbox.Directory += (part, cards) =>
        {
            // SnapshotEnd means the directory is loaded; an Update showing target offline means
            // the relay saw it disconnect.
            if (part == DirectoryPart.SnapshotEnd) opened.TrySetResult();
            if (part == DirectoryPart.Update && cards.Any(c => c.SessionId == target.SessionId && !c.Online)) gone.TrySetResult();
        };
        _running.Add(mailbox.RunAsync(_ct.Token));
        await opened.Task.WaitAsync(_ct.Token);

        // A refreshed profile carries the inventory the host sends when asked.
        var profile = await mailbox.RequestProfileAsync(target.SessionId, refresh: true, _ct.Token);
        Assert.Equal("127.0.0.5", profile?.Inventory?.Networks.Single().Address);
        // Helper's profile is refreshed too, so the relay holds a network for it to match with
        // target's.
        await mailbox.RequestProfileAsync(helper.SessionId, refresh: true, _ct.Token);
        // While target is online no wake is sent: status Online with a count of 0.
        Assert.Equal((WakeStatus.Online, 0), await mailbox.WakeAsync(target.SessionId, _ct.Token));
        target.Dispose();
        await gone.Task.WaitAsync(_ct.Token);

        Assert.Equal((WakeStatus.Sent, 1), await mailbox.WakeAsync(target.SessionId, _ct.Token));
        Assert.Equal(new WakeOrder("target", "00-11-22-33-44-55", "127.0.0.255"), await order.Task.WaitAsync(_ct.Token));
    }

    [Fact]
    public async Task UpdateIsOfferedVerifiedAndSwapped()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // Publishes a release under releases in the data folder: the build file and a manifest
        // signed with the test key that records the build's size and hex SHA-256.
        var product = AppUpdate.Product("host");
        byte[] build = "build 1.0.1"u8.ToArray();
        Directory.CreateDirectory(Path.Combine(_data, "releases"));
        File.WriteAllBytes(Path.Combine(_data, "releases", "host.exe"), build);
        File.WriteAllText(Path.Combine(_data, "releases", SignedRelease.FileName), SignedRelease.Sign(
            new UpdateManifest("1.0.1", DateTimeOffset.UtcNow, [new UpdateFile(product, "host.exe", build.Length, Convert.ToHexString(SHA256.HashData(build)))]),
            key).ToJson());

        // No offer when the running version already equals the released 1.0.1; the older 1.0.0
        // gets one.
        Assert.Null(await UpdateClient.CheckAsync(_relay, product, new Version(1, 0, 1), publicKey, _ct.Token));
        var offer = await UpdateClient.CheckAsync(_relay, product, new Version(1, 0, 0), publicKey, _ct.Token);
        Assert.Equal("1.0.1", offer?.VersionText);
        // The running program's file is swapped for the verified download.
        var executable = Path.Combine(_data, "CalsaVik.Host.exe");
        File.WriteAllText(executable, "build 1.0.0");
        await SelfUpdate.ApplyAsync(_relay, offer!, executable, _ct.Token);
        Assert.Equal(build, File.ReadAllBytes(executable));
        // A hash that no published file has makes the relay refuse the download with BadRequest.
        var unknown = offer! with { File = offer.File with { Sha256 = new string('0', 64) } };
        var refused = await Assert.ThrowsAsync<RelayException>(() => UpdateClient.DownloadAsync(_relay, unknown, executable + ".x", _ct.Token));
        Assert.Equal(RelayError.BadRequest, refused.Error);
    }

    /// <summary>A host speaking through its control connection alone, bound to <see cref="Bound"/>, that sends <paramref name="inventory"/> when asked.</summary>
    private async Task<RelayControlConnection> RegisterAsync(string name, HostInventory inventory)
    {
        // Registers with an empty token, bound to b1, so the mailbox for u1 can see and address
        // this host.
        var control = await RelayControlConnection.RegisterAsync(
            _relay, "", name, "", [new HostBinding(Bound.BindingId, Bound.UserId)], _ct.Token);
        // Each inventory request is answered in the background; the send task is discarded.
        control.InventoryRequested += () => _ = control.SendInventoryAsync(inventory, _ct.Token);
        // The wait loop runs in the background and is tracked so DisposeAsync can await it.
        _running.Add(control.WaitForPeerAsync(_ct.Token));
        return control;
    }

    private static HostInventory Inventory(string address, string mac) =>
        new() { Networks = [new NetworkCard("eth0", address, mac)] };

    /// <summary>A host program: agent and session server, registered, answering with <see cref="Pin"/> or <see cref="Bound"/>'s secret.</summary>
    private async Task<(HostServer Server, RelayHostAgent Agent, string SessionId)> StartHostAsync()
    {
        var screen = new NoScreen();
        // Consent always grants, so a viewer session needs no one at the host.
        var server = new HostServer(() => screen, screen) { Consent = (_, _) => Task.FromResult(true) };
        // The agent answers pins with Pin and binding b1 with Bound; any other binding id gets
        // null.
        var agent = new RelayHostAgent(server)
        {
            PinProvider = () => Pin,
            BindingsProvider = () => [new HostBinding(Bound.BindingId, Bound.UserId)],
            BindingLookup = id => id == Bound.BindingId ? Bound : null,
        };
        var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The session id comes with the Ready state, so the helper returns only once the host is
        // registered.
        agent.StateChanged += (state, id) => { if (state == RelayState.Ready) ready.TrySetResult(id!); };
        _running.Add(agent.RunAsync(_relay, _ct.Token));
        return (server, agent, await ready.Task.WaitAsync(_ct.Token));
    }

    /// <summary>An operator's sign-in token, unsigned as the stand-in sign-in issues it.</summary>
    private static string Token(string user) =>
        "e30." + PlankClaims.EncodeSegment($$"""{"plank_userid":"{{user}}","name":"Operator {{user}}"}""") + ".";

    /// <summary>A screen with nothing to capture and input that goes nowhere.</summary>
    private sealed class NoScreen : IScreenCapturer, IInputInjector
    {
        public PixelRect ScreenBounds { get; set; }
        public PixelSize ImageSize { get; set; }
        public int Columns => 0;
        public int Rows => 0;
        /// <summary>
        /// TileSize still reports the protocol value, though Columns and Rows are zero.
        /// </summary>
        public int TileSize => Protocol.TileSize;
        public void Prepare(CaptureQuality quality) { }
        public bool ConsumeLayoutChange() => false;
        public void Invalidate() { }
        /// <summary>
        /// Capture always fails with NoScreen and no tiles, so the host has nothing to stream.
        /// </summary>
        public bool TryCapture(CaptureQuality quality, out List<TilePayload> tiles, out CaptureFailure failure)
        {
            tiles = [];
            failure = CaptureFailure.NoScreen;
            return false;
        }
        public void MoveTo(int imageX, int imageY) { }
        public void Button(byte button, bool down) { }
        public void Wheel(int delta, bool horizontal) { }
        public void Key(ushort virtualKey, ushort scanCode, bool extended, bool down) { }
        public void ReleaseAll() { }
        public void Dispose() { }
    }
}
