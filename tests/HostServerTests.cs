/*
 * Drives HostServer end to end over loopback TCP. The Viewer helper opens a socket pair, hands the
 * host end to RunSessionAsync with a fixed PIN, and talks to the session through SecureChannel.
 * Fake capturer and injector objects stand in for the screen and input, so the tile and mouse
 * messages can be checked exactly. The tests cover a screen session with consent, input and chat;
 * a commands session with upload, listing, a cancelled download, a snapshot and a failing shell;
 * declined consent; a wrong PIN; and malformed frames. Each viewer's token cancels after 20
 * seconds, so a stalled session fails the test instead of hanging it.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using CalsaVik.Core;
using CalsaVik.Core.Localization;

namespace CalsaVik.Tests;

public class HostServerTests
{
    private const string Pin = "482913";

    /// <summary>A viewer's end of a session served by the server over loopback TCP.</summary>
    private sealed class Viewer(TcpClient client, TcpClient host, CancellationTokenSource cts) : IAsyncDisposable
    {
        /// <summary>
        /// Stays null until ConnectAsync runs, which is why DisposeAsync uses a null-conditional
        /// call.
        /// </summary>
        public SecureChannel Channel { get; private set; } = null!;
        /// <summary>
        /// Starts completed so DisposeAsync can await it even when no server was given.
        /// </summary>
        public Task Session { get; private set; } = Task.CompletedTask;
        public NetworkStream Stream => client.GetStream();
        public CancellationToken Token => cts.Token;

        /// <summary>Opens the connection; with a server, the host's end is handed to it.</summary>
        public static async Task<Viewer> StartAsync(HostServer? server = null, SessionPeer? peer = null)
        {
            // Port 0 lets the system pick a free port. The listener only has to accept this one
            // connection, and the accepted client outlives it.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // The 20-second token bounds every receive, the session and the injector wait.
            var viewer = new Viewer(client, await listener.AcceptTcpClientAsync(), new CancellationTokenSource(TimeSpan.FromSeconds(20)));
            // Callers passing a server are expected to pass a peer too.
            if (server is not null) viewer.Session = server.RunSessionAsync(viewer.HostStream, Pin, peer!, viewer.Token);
            return viewer;
        }

        public NetworkStream HostStream => host.GetStream();

        public async Task<Viewer> ConnectAsync(string pin = Pin)
        {
            // The handshake uses the PIN; a mismatch surfaces here as
            // AuthenticationFailedException.
            Channel = await SecureChannel.ConnectAsync(client.GetStream(), pin, Token);
            return this;
        }

        public Task SendAsync(MsgWriter writer) => Channel.SendAsync(writer, Token);

        /// <summary>The next message of the given type; others are skipped.</summary>
        public async Task<MsgReader> NextAsync(MsgType type)
        {
            while (true)
            {
                // A null payload means the channel ended; turning it into an exception makes a
                // test waiting for a message that never comes fail at once.
                var payload = await Channel.ReceiveAsync(Token) ?? throw new EndOfStreamException();
                var reader = new MsgReader(payload);
                if (reader.Type == type) return reader;
            }
        }

        /// <summary>
        /// The channel and client close first so the host session sees the end of the stream. The
        /// session then gets up to 10 seconds, with its errors ignored, before the host socket and
        /// token source are released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Channel?.Dispose();
            client.Dispose();
            try { await Session.WaitAsync(TimeSpan.FromSeconds(10)); } catch (Exception) { }
            host.Dispose();
            cts.Dispose();
        }
    }

    private sealed class FakeCapturer : IScreenCapturer
    {
        /// <summary>
        /// A 128×64 screen sent as a 64×32 image in 2×1 tiles of 32 pixels; the ScreenInfo
        /// assertion checks these numbers.
        /// </summary>
        public PixelRect ScreenBounds => new(0, 0, 128, 64);
        public PixelSize ImageSize => new(64, 32);
        public int Columns => 2;
        public int Rows => 1;
        public int TileSize => 32;
        public void Prepare(CaptureQuality quality) { }
        public bool ConsumeLayoutChange() => false;
        public void Invalidate() { }
        public bool TryCapture(CaptureQuality quality, out List<TilePayload> tiles, out CaptureFailure failure)
        {
            // Every capture succeeds with one three-byte tile of index 1, so the failure value is
            // never read.
            tiles = [new TilePayload(1, [0xFF, 0xD8, 0xFF])];
            failure = CaptureFailure.NoScreen;
            return true;
        }
        public void Dispose() { }
    }

    private sealed class FakeInjector : IInputInjector
    {
        public PixelRect ScreenBounds { get; set; }
        public PixelSize ImageSize { get; set; }
        public TaskCompletionSource<(int X, int Y, PixelSize Image)> Moved { get; } = new();
        /// <summary>
        /// Completes on the first move and records the ImageSize set at that moment, so the test
        /// can check the server gave the injector the capturer's image size.
        /// </summary>
        public void MoveTo(int imageX, int imageY) => Moved.TrySetResult((imageX, imageY, ImageSize));
        public void Button(byte button, bool down) { }
        public void Wheel(int delta, bool horizontal) { }
        public void Key(ushort virtualKey, ushort scanCode, bool extended, bool down) { }
        public void ReleaseAll() { }
    }

    [Fact]
    public async Task ScreenSessionAsksConsentSendsTilesTakesInputAndChats()
    {
        var injector = new FakeInjector();
        var server = new HostServer(() => new FakeCapturer(), injector);
        var asked = new TaskCompletionSource<int>();
        // Records the count handed to consent, expected to be 0 for the first viewer, and always
        // approves.
        server.Consent = (_, count) => { asked.TrySetResult(count); return Task.FromResult(true); };
        var chat = new TaskCompletionSource<ChatEntry>();
        server.ChatReceived += (_, entry) => chat.TrySetResult(entry);

        await using var viewer = await Viewer.StartAsync(server, new SessionPeer("10.0.0.9", "Ada"));
        await viewer.ConnectAsync();

        var hello = await viewer.NextAsync(MsgType.HostHello);
        Assert.True(((HostFeatures)hello.Byte()).HasFlag(HostFeatures.Chat));
        Assert.Equal(0, await asked.Task);
        Assert.Equal(1, server.ConnectedCount);
        var info = await viewer.NextAsync(MsgType.ScreenInfo);
        // Read in order: image width, image height, columns, rows and tile size.
        Assert.Equal([64, 32, 2, 1, 32], new[] { info.Int(), info.Int(), info.Int(), info.Int(), info.Int() });
        var batch = await viewer.NextAsync(MsgType.TileBatch);
        // The first three integers are expected to match the fake's single tile, with index 1 and
        // three bytes.
        Assert.Equal((1, 1, 3), (batch.Int(), batch.Int(), batch.Int()));

        await viewer.SendAsync(new MsgWriter(MsgType.MouseMove).Int(10).Int(20));
        // Image coordinates reach the injector unchanged.
        Assert.Equal((10, 20, new PixelSize(64, 32)), await injector.Moved.Task.WaitAsync(viewer.Token));

        // The space and BEL around the text are expected to be removed, and the sender name comes
        // from the SessionPeer.
        await viewer.SendAsync(new MsgWriter(MsgType.ChatMessage).Str(" ciao\u0007 "));
        var entry = await chat.Task.WaitAsync(viewer.Token);
        Assert.Equal(("Ada", "ciao"), (entry.From, entry.Text));
        Assert.True(server.SendChat("salve"));
        var reply = await viewer.NextAsync(MsgType.ChatMessage);
        // The host's reply carries the local user name, then the text.
        Assert.Equal((Environment.UserName, "salve"), (reply.Str(), reply.Str()));
    }

    [Fact]
    public async Task CommandsSessionServesUploadListingSnapshotAndCommand()
    {
        var folder = Directory.CreateTempSubdirectory("calsavik-server-");
        try
        {
            // The capture factory throws if called, and the upload target is the temporary folder.
            var server = new HostServer(() => throw new InvalidOperationException(), new FakeInjector())
            {
                Consent = (_, _) => Task.FromResult(true),
                UploadFolder = folder.FullName,
            };
            // A German viewer in commands mode, which the last assertion depends on.
            await using var viewer = await Viewer.StartAsync(server, new SessionPeer("10.0.0.9", ViewerLang: Lang.De, Mode: SessionMode.Commands));
            await viewer.ConnectAsync();
            await viewer.NextAsync(MsgType.HostHello);

            // Upload id 1 declares three bytes, sends exactly three, then ends.
            await viewer.SendAsync(new MsgWriter(MsgType.FileStart).Int(1).Str("nota.txt").Long(3));
            await viewer.SendAsync(new MsgWriter(MsgType.FileChunk).Int(1).Int(3).Raw("abc"u8.ToArray(), 0, 3));
            await viewer.SendAsync(new MsgWriter(MsgType.FileEnd).Int(1));
            var done = await viewer.NextAsync(MsgType.FileDone);
            Assert.Equal(1, done.Int());
            Assert.True(done.Bool());
            Assert.Equal("abc", File.ReadAllText(Path.Combine(folder.FullName, "nota.txt")));

            // Listing request id 7 is echoed back first in the response.
            await viewer.SendAsync(new MsgWriter(MsgType.ListRequest).Int(7).Str(folder.FullName));
            var listing = await viewer.NextAsync(MsgType.ListResponse);
            Assert.Equal(7, listing.Int());
            // Two strings are skipped; the only entry then reads as an empty string, the integer 1
            // and the uploaded file's name.
            listing.Str(); listing.Str();
            Assert.Equal(("", 1, "nota.txt"), (listing.Str(), listing.Int(), listing.Str()));

            // A download cancelled while its window is full and no acknowledgement comes still ends.
            var big = Path.Combine(folder.FullName, "grande.bin");
            // 2 << 20 = 2 MiB, enough that the first 16 chunks arrive while no acknowledgement is
            // sent.
            File.WriteAllBytes(big, new byte[2 << 20]);
            await viewer.SendAsync(new MsgWriter(MsgType.DownloadRequest).Str(big));
            for (var i = 0; i < 16; i++) await viewer.NextAsync(MsgType.DownloadChunk);
            await viewer.SendAsync(new MsgWriter(MsgType.DownloadCancel).Int(0));
            await viewer.NextAsync(MsgType.DownloadCancel);

            await viewer.SendAsync(new MsgWriter(MsgType.SystemRequest));
            var snapshot = SystemSnapshot.ReadFrom(await viewer.NextAsync(MsgType.SystemSnapshot));
            Assert.NotEmpty(snapshot.Processes);

            // No cmd here: the shell fails to start, and the viewer reads why in its own language.
            await viewer.SendAsync(new MsgWriter(MsgType.CommandRun).Int(3).Byte((byte)CommandShell.Cmd).Str("echo ok").Int(5));
            // Request id 3 comes back with the FailedToStart outcome.
            var exit = await viewer.NextAsync(MsgType.CommandExit);
            Assert.Equal((3, CommandOutcome.FailedToStart), (exit.Int(), (CommandOutcome)exit.Byte()));
            // Fields between the outcome and the message text are skipped.
            exit.Int(); exit.Long(); exit.Bool();
            // The text starts with the German failure message, formatted with an empty error
            // value.
            Assert.StartsWith(L.T(Lang.De, "core.command.failed_to_start", ("error", "")), exit.Str());
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task DeclinedConsentEndsWithBye()
    {
        // No Consent handler is set, and the test expects the viewer to be turned away.
        var server = new HostServer(() => new FakeCapturer(), new FakeInjector());
        await using var viewer = await Viewer.StartAsync(server, new SessionPeer("10.0.0.9"));
        await viewer.ConnectAsync();
        var bye = await viewer.NextAsync(MsgType.Bye);
        Assert.False(string.IsNullOrWhiteSpace(bye.Str()));
        // Once the session task ends, the server no longer counts the viewer.
        await viewer.Session.WaitAsync(viewer.Token);
        Assert.Equal(0, server.ConnectedCount);
    }

    [Fact]
    public async Task WrongPinFailsTheViewerAndIsLogged()
    {
        var server = new HostServer(() => new FakeCapturer(), new FakeInjector());
        var lines = new List<LogLine>();
        // Log lines are collected so the failed PIN can be checked for a warning.
        server.Line += lines.Add;
        await using var viewer = await Viewer.StartAsync(server, new SessionPeer("10.0.0.9"));
        // A PIN other than the server's fails the handshake on the viewer's side.
        await Assert.ThrowsAsync<AuthenticationFailedException>(() => viewer.ConnectAsync("000000"));
        await viewer.Session.WaitAsync(viewer.Token);
        Assert.Contains(lines, line => line.Severity == LogSeverity.Warning);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ChannelRejectsBadLengthAndTamperedFrames(bool tampered)
    {
        await using var viewer = await Viewer.StartAsync();
        // With no server, the test accepts the channel itself on the host end and then writes raw
        // bytes past the encryption.
        var accepting = SecureChannel.AcceptAsync(viewer.HostStream, Pin, viewer.Token);
        await viewer.ConnectAsync();
        using var host = await accepting;
        // A frame counts its nonce, ciphertext and tag; a forged one carries the expected counter 0.
        var frame = new byte[tampered ? 4 + 12 + 5 + 16 : 4];
        // The untampered case declares 5 bytes and sends nothing more, which is expected to fail
        // as InvalidDataException. The tampered case declares 12 + 5 + 16 = 33 bytes of zeros,
        // which is expected to fail the tag check as CryptographicException.
        BinaryPrimitives.WriteInt32LittleEndian(frame, tampered ? 12 + 5 + 16 : 5);
        await viewer.Stream.WriteAsync(frame, viewer.Token);
        var error = await Record.ExceptionAsync(() => host.ReceiveAsync(viewer.Token));
        Assert.IsAssignableFrom(tampered ? typeof(CryptographicException) : typeof(InvalidDataException), error);
    }
}
