using System.Security.Cryptography;
using System.Threading.Channels;
using CalsaVik.Core;
using CalsaVik.Core.Localization;

// The calls a viewer and an operator program make, one after the other, against the relay named by
// CALSAVIK_RELAY. Each step prints what came back; received files go to the output folder.
//   <session id> <pin> <output folder>
//   sign <releases folder> <file> <version> <key file>

if (args is ["sign", var releases, var file, var version, var keyFile])
{
    Sign(releases, file, version, keyFile);
    return 0;
}
if (args is not [var sessionId, var pin, var output])
{
    Console.WriteLine("usage: <session id> <pin> <output folder> | sign <releases folder> <file> <version> <key file>");
    return 2;
}

var relay = RelayConfig.Load();
Directory.CreateDirectory(output);
using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(3));
var ct = stop.Token;

// No sign-in service here: an unsigned token carries the claims the relay reads.
var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
var token = PlankClaims.EncodeSegment("""{"alg":"none","typ":"JWT"}""") + "." + PlankClaims.EncodeSegment(
    $$"""{"plank_userid":"op-1","name":"Operatore Esempio","particella_azienda":"Esempio Srl","exp":{{expires}}}""") + ".";
var claims = PlankClaims.Parse(token);
Console.WriteLine($"claims: user {claims.UserId}, name {claims.Name}, company {claims.Company}, expires {claims.Expires:u}");

foreach (var presence in await RelayControlConnection.QueryPresenceAsync(relay, [sessionId], ct))
    Console.WriteLine($"presence: {presence.SessionId} online {presence.Online}, name {presence.Name}");

// Screen session with ID and PIN.
var viewer = await ViewerConnection.ConnectAsync(relay, sessionId, pin, ct);
var features = Signal<HostFeatures>();
var screen = Signal<string>();
var tiles = Signal<byte[]>();
var uploaded = Signal<TransferProgress>();
var downloaded = Signal<TransferProgress>();
var chat = Signal<ChatEntry>();
var snapshot = Signal<SystemSnapshot>();
var grant = Signal<BindGrant>();
var install = Signal<InstallState>();
var listings = Channel.CreateUnbounded<RemoteListing>();
viewer.FeaturesReceived += value => features.TrySetResult(value);
viewer.ScreenInfoReceived += (size, columns, rows, tile) => screen.TrySetResult($"{size}, {columns}x{rows} tiles of {tile} px");
viewer.TilesReceived += batch => { if (batch.Count > 0) tiles.TrySetResult(batch[0].Data); };
viewer.InputPolicyChanged += allowed => Console.WriteLine($"input allowed: {allowed}");
viewer.InfoReceived += text => Console.WriteLine($"info: {text}");
viewer.TransferChanged += (progress, _) => { if (progress.State != TransferState.InCorso) uploaded.TrySetResult(progress); };
viewer.DownloadChanged += (progress, _) => { if (progress.State != TransferState.InCorso) downloaded.TrySetResult(progress); };
viewer.ListingReceived += listing => listings.Writer.TryWrite(listing);
viewer.ChatReceived += entry => { Console.WriteLine($"chat from {entry.From}: {entry.Text}"); chat.TrySetResult(entry); };
viewer.SystemSnapshotReceived += value => snapshot.TrySetResult(value);
viewer.BindGranted += value => grant.TrySetResult(value);
viewer.InstallStatusReceived += (state, text) =>
{
    Console.WriteLine($"install: {state} {text}");
    if (state != InstallState.WaitingForUser) install.TrySetResult(state);
};
viewer.Closed += reason => Console.WriteLine($"closed: {reason}");
viewer.Start();

Console.WriteLine($"connected: {viewer.HostName} through {viewer.RelayHost}");
Console.WriteLine($"features: {await Within(features.Task)}, user {viewer.Details?.UserName}, domain {viewer.Details?.Domain}");
Console.WriteLine($"screen: {await Within(screen.Task)}");
var tileBytes = await Within(tiles.Task);
File.WriteAllBytes(Path.Combine(output, "tile.jpg"), tileBytes);
Console.WriteLine($"tile.jpg: {tileBytes.Length} bytes");
viewer.SendMouseMove(100, 100);
viewer.SendSecureAttention();
Console.WriteLine("sent: mouse move to 100,100 and Ctrl+Alt+Del");

viewer.RequestListing(string.Empty);
var roots = await Within(listings.Reader.ReadAsync(ct).AsTask());
Console.WriteLine($"folders: {string.Join(", ", roots.Entries.Select(entry => entry.Name))}");
var desktop = roots.Entries.FirstOrDefault(entry => entry.Name == L.T("core.files.root_desktop"))?.FullPath
    ?? throw new InvalidOperationException("the host lists no Desktop");

var sent = Path.Combine(output, $"example-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
File.WriteAllText(sent, $"CalsaVik example, {DateTimeOffset.Now:O}\n");
viewer.SendFiles([sent]);
var upload = await Within(uploaded.Task);
Console.WriteLine($"upload: {upload.FileName} {upload.State} {upload.Message}");

viewer.RequestListing(desktop);
var listing = await Within(listings.Reader.ReadAsync(ct).AsTask());
Console.WriteLine($"{listing.Path}: {string.Join(", ", listing.Entries.Select(entry => entry.Name))} {listing.Error}");
var remote = listing.Entries.FirstOrDefault(entry => entry.Name == Path.GetFileName(sent))
    ?? throw new InvalidOperationException("the uploaded file is not on the host's Desktop");
viewer.RequestDownload(remote.FullPath);
var download = await Within(downloaded.Task);
Console.WriteLine($"download: {download.FileName} {download.State} {download.Message}");
if (download.State == TransferState.Completato)
{
    var copy = Path.Combine(output, "downloaded-" + download.FileName);
    File.Copy(Path.Combine(ViewerConnection.DownloadFolder, download.FileName), copy, true);
    Console.WriteLine($"downloaded: {copy}, same bytes {File.ReadAllBytes(copy).AsSpan().SequenceEqual(File.ReadAllBytes(sent))}");
}

Console.WriteLine($"chat sent: {viewer.SendChat("Ciao dall'esempio")}");
await Task.WhenAny(chat.Task, Task.Delay(TimeSpan.FromSeconds(5), ct));
if (!chat.Task.IsCompleted) Console.WriteLine("chat: nothing received in 5 s");

viewer.RequestSystemSnapshot();
var system = await Within(snapshot.Task);
var metrics = system.Metrics;
Console.WriteLine($"system: {metrics.OsDescription}, cpu {metrics.CpuPercent:0.#}%, memory {metrics.MemoryUsedBytes >> 20}/{metrics.MemoryTotalBytes >> 20} MB, {metrics.ProcessCount} processes");
foreach (var process in system.Processes.OrderByDescending(process => process.CpuPercent).Take(5))
    Console.WriteLine($"  {process.Id,7} {process.Name,-28} {process.CpuPercent,5:0.0}% {process.MemoryBytes >> 20,6} MB");

viewer.SendIdentity(claims.ToIdentity());
var binding = await Within(grant.Task);
Console.WriteLine($"bound: binding {binding.BindingId} for {binding.HostName} ({binding.SessionId})");

viewer.SendInstallRequest();
// The install waits for the person at the machine; its outcome ends the wait.
await Task.WhenAny(install.Task, Task.Delay(TimeSpan.FromSeconds(60), ct));
if (!install.Task.IsCompleted) Console.WriteLine("install: no outcome in 60 s");
viewer.Dispose();

// Commands session, bound with the grant: no PIN and no consent dialog.
var access = new BoundAccess(binding.BindingId, token);
using (var shell = await ViewerConnection.ConnectBoundAsync(relay, sessionId, access, binding.Secret, ct, SessionMode.Commands))
{
    var exited = Signal<CommandResult>();
    shell.CommandOutputReceived += (_, error, text) => Console.WriteLine($"{(error ? "stderr" : "stdout")}: {text.TrimEnd()}");
    shell.CommandExited += result => exited.TrySetResult(result);
    shell.Closed += reason => Console.WriteLine($"closed: {reason}");
    shell.Start();
    Console.WriteLine($"commands: {shell.HostName}, bound {shell.IsBound}");
    shell.RunCommand(CommandShell.Cmd, "echo hello", TimeSpan.FromSeconds(20));
    var exit = await Within(exited.Task);
    Console.WriteLine($"exit: {exit.Outcome}, code {exit.ExitCode}, {exit.Elapsed.TotalMilliseconds:0} ms {exit.Message}");
}

// Mailbox of the operator: letters, host directory, profile, labels, wake.
using var mailbox = new MailboxClient(relay, _ => Task.FromResult(token), () => [binding.BindingId]);
var opened = Signal<bool>();
var directory = Signal<bool>();
mailbox.ConnectedChanged += connected => { if (connected) opened.TrySetResult(true); };
mailbox.Refused += error => Console.WriteLine($"mailbox refused: {error.Message}");
mailbox.Directory += (part, cards) =>
{
    foreach (var card in cards)
        Console.WriteLine($"directory {part}: {card.Name} ({card.SessionId}) online {card.Online}, user {card.User}, {card.Os} {card.Version}");
    if (part != DirectoryPart.Snapshot) directory.TrySetResult(true);
};
mailbox.Received += item =>
{
    var letter = ChatMailbox.Open(binding.Secret, item.BindingId, toHost: false, item.Sealed);
    if (letter is { Kind: MailKind.Preview, Data: { } image })
    {
        File.WriteAllBytes(Path.Combine(output, "preview.jpg"), image);
        Console.WriteLine($"preview: {image.Length} bytes, preview.jpg");
    }
    else if (letter is { Kind: MailKind.PreviewUnavailable, Data: [var reason] })
        Console.WriteLine($"preview: {(PreviewRefusal)reason}");
    else
        Console.WriteLine($"letter from the host: {letter?.Text ?? "(unreadable)"}");
};
using var mailStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
var running = mailbox.RunAsync(mailStop.Token);
await Within(opened.Task);
var letterSent = ChatMailbox.Seal(binding.Secret, binding.BindingId, toHost: true, "Lettera dall'esempio");
Console.WriteLine($"letter: {await mailbox.PostAsync(binding.BindingId, letterSent, ct)}");
var previewAsked = ChatMailbox.SealData(binding.Secret, binding.BindingId, toHost: true, MailKind.PreviewRequest, []);
Console.WriteLine($"preview request: {await mailbox.PostAsync(binding.BindingId, previewAsked, ct)}");
await Task.WhenAny(directory.Task, Task.Delay(TimeSpan.FromSeconds(5), ct));
var profile = await mailbox.RequestProfileAsync(sessionId, refresh: true, ct);
Console.WriteLine(profile is null
    ? "profile: none"
    : $"profile: {profile.Card.Name}, {profile.Card.Os}, seen {profile.LastSeenUtc:u}, address {profile.PublicAddress}, inventory {profile.Inventory is not null}, metrics {profile.Metrics is not null}");
Console.WriteLine($"labels: {await mailbox.UpdateOrgAsync(sessionId, new HostOrg("Esempio Srl", "Sede", "Assistenza", "Portatile"), ct)}");
var (wake, helpers) = await mailbox.WakeAsync(sessionId, ct);
Console.WriteLine($"wake: {wake} ({helpers})");
await Task.Delay(TimeSpan.FromSeconds(2), ct);
mailStop.Cancel();
await running;
Console.WriteLine("done");
return 0;

static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

// Long enough for the person at the host to answer the consent dialog, which waits 45 s.
static Task<T> Within<T>(Task<T> task) => task.WaitAsync(TimeSpan.FromSeconds(60));

// Publishes a release the way the relay serves it: release.json plus the file its manifest names.
static void Sign(string releases, string file, string version, string keyFile)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    if (File.Exists(keyFile)) key.ImportFromPem(File.ReadAllText(keyFile));
    else File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
    var bytes = File.ReadAllBytes(file);
    var name = Path.GetFileName(file);
    // The Windows host asks for AppUpdate.Product("host") as it runs there.
    var manifest = new UpdateManifest(version, DateTimeOffset.UtcNow,
        [new UpdateFile("host-win-x64", name, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)))]);
    var release = SignedRelease.Sign(manifest, key);
    Directory.CreateDirectory(releases);
    File.Copy(file, Path.Combine(releases, name), true);
    File.WriteAllText(Path.Combine(releases, SignedRelease.FileName), release.ToJson());
    var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    Console.WriteLine($"signed: {name} {release.Verify(publicKey).Version}, {bytes.Length} bytes, into {releases}");
    Console.WriteLine($"public key (CalsaVik.UpdateKey): {publicKey}");
}
