/*
 * Receives files from a peer over one transfer channel. HandleAsync reads each message's type and
 * sends start, chunk, end and cancel messages to their handlers, keyed by transfer id. A start
 * opens a partial file next to a unique final path and records it in the shared _incoming map.
 * Chunks are size-checked, appended and acknowledged. An end closes the stream and renames the
 * partial file. Any failure removes the entry, deletes the partial file, raises log and progress
 * events and sends the peer a Done message with false in the peer's language.
 */
using System.IO;
using System.Threading;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// Writes each file a peer sends to a new file in the destination folder, the Desktop by default.
public sealed class FileReceiver : IDisposable
{
    /// <summary>
    /// Added to the final path while bytes arrive, so a file only takes its real name in
    /// FinishAsync; UniquePath counts a partial file as a taken name too.
    /// </summary>
    private const string PartialSuffix = ".plankpart";

    // The largest file accepted: 8 GiB.
    private const long MaxFileSize = 8L * 1024 * 1024 * 1024;

    /// <summary>
    /// One transfer in progress: the sanitized name, the path the finished file gets, the open
    /// partial-file stream, the size announced at start and the bytes written so far, which also
    /// feed Rate for time estimates.
    /// </summary>
    private sealed class Incoming
    {
        public Incoming(string name, string finalPath, FileStream stream, long size)
        {
            Name = name;
            FinalPath = finalPath;
            Stream = stream;
            Size = size;
            Rate = new TransferRate();
        }

        public string Name { get; }
        public string FinalPath { get; }
        public FileStream Stream { get; }
        public long Size { get; }
        public long Received { get; set; }
        public TransferRate Rate { get; }
    }

    private readonly Func<byte[], CancellationToken, Task> _send;
    /// <summary>
    /// Supplies the message type codes this receiver reacts to; Upload when none is given.
    /// </summary>
    private readonly TransferChannel _channel;
    private readonly string _destination;
    /// <summary>
    /// Language of the texts sent back to the peer, while L.T without a language gives the local
    /// log and progress texts.
    /// </summary>
    private readonly Lang _peerLang;
    // The transfers in progress, by id.
    private readonly Dictionary<int, Incoming> _incoming = [];

    public FileReceiver(Func<byte[], CancellationToken, Task> send,
                        TransferChannel? channel = null,
                        string? destinationFolder = null,
                        Lang peerLang = Lang.It)
    {
        _send = send;
        _channel = channel ?? TransferChannel.Upload;
        // Without a folder of its own, files land in DestinationFolder.
        _destination = destinationFolder ?? DestinationFolder;
        _peerLang = peerLang;
    }

    /// <summary>
    /// The second argument is an estimated time left after each chunk, and null for start, finish,
    /// cancel and failure reports.
    /// </summary>
    public event Action<TransferProgress, TimeSpan?>? ProgressChanged;
    public event Action<string>? Log;

    /// Structured counterpart of <see cref="Log"/>: the same texts with their severity.
    public event Action<LogLine>? Line;

    /// The user's Desktop folder, or the Desktop under the user profile where the system names none.
    public static string DestinationFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) is var desktop
            && !string.IsNullOrWhiteSpace(desktop)
            ? desktop
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");

    /// <summary>
    /// Reads fields in the order each message lays them out; message types outside the channel are
    /// ignored.
    /// </summary>
    public async Task HandleAsync(MsgReader reader, CancellationToken ct)
    {
        if (reader.Type == _channel.Start)
        {
            await StartAsync(reader.Int(), reader.Str(), reader.Long(), ct).ConfigureAwait(false);
        }
        else if (reader.Type == _channel.Chunk)
        {
            // Arguments are evaluated left to right, so the id is read first, then the byte count,
            // then that many raw bytes.
            await ChunkAsync(reader.Int(), reader.Raw(reader.Int()), ct).ConfigureAwait(false);
        }
        else if (reader.Type == _channel.End)
        {
            await FinishAsync(reader.Int(), ct).ConfigureAwait(false);
        }
        else if (reader.Type == _channel.Cancel)
        {
            Abort(reader.Int(), reader.Str());
        }
    }

    private async Task StartAsync(int id, string rawName, long size, CancellationToken ct)
    {
        // Sanitized before the size check so that even a failure report shows the safe name.
        var name = SafeFileName(rawName);

        // Negative sizes and anything over 8 GiB are refused before any file is created; a size of
        // 0 is accepted and can finish with no chunks.
        if (size < 0 || size > MaxFileSize)
        {
            await FailAsync(id, Path.GetFileName(name),
                L.T("core.files.too_large"),
                L.T(_peerLang, "core.files.too_large"),
                ct).ConfigureAwait(false);
            return;
        }

        string finalPath;
        FileStream stream;
        try
        {
            Directory.CreateDirectory(_destination);
            finalPath = UniquePath(Path.Combine(_destination, name));
            // CreateNew throws if the partial file appeared after UniquePath checked, which lands
            // in the catch below instead of overwriting it.
            stream = new FileStream(
                finalPath + PartialSuffix, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await FailAsync(id, Path.GetFileName(name),
                L.T("core.files.no_place", ("error", ex.Message)),
                L.T(_peerLang, "core.files.no_place_peer"),
                ct).ConfigureAwait(false);
            return;
        }

        Emit(LogSeverity.Info,
            L.T("core.files.receiving", ("name", Path.GetFileName(name))));
        // A start whose id is already in the map replaces the earlier entry.
        lock (_incoming)
        {
            _incoming[id] = new Incoming(name, finalPath, stream, size);
        }
        ProgressChanged?.Invoke(
            new TransferProgress(id, Path.GetFileName(name), size, 0, TransferState.InCorso, null),
            null);
    }

    private async Task ChunkAsync(int id, byte[] data, CancellationToken ct)
    {
        Incoming? incoming;
        lock (_incoming)
        {
            _incoming.TryGetValue(id, out incoming);
        }

        // Chunks for unknown ids, or for transfers already finished or aborted, are dropped
        // without a reply.
        if (incoming is null)
        {
            return;
        }

        // Refuses a chunk that would pass the announced size: with Size 100 and Received 90, a
        // 20-byte chunk exceeds the remaining 10, so the transfer is removed, its partial file
        // deleted and the peer told the file is too large.
        if (data.Length > incoming.Size - incoming.Received)
        {
            lock (_incoming)
            {
                _incoming.Remove(id);
            }
            Discard(incoming);
            await FailAsync(id, incoming.Name,
                L.T("core.files.too_large"),
                L.T(_peerLang, "core.files.too_large"),
                ct).ConfigureAwait(false);
            return;
        }

        try
        {
            // The write runs outside the lock; only map lookups and removals are locked.
            await incoming.Stream.WriteAsync(data, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            lock (_incoming)
            {
                _incoming.Remove(id);
            }
            Discard(incoming);
            await FailAsync(id, incoming.Name,
                L.T("core.files.write_failed", ("error", ex.Message)),
                L.T(_peerLang, "core.files.write_failed_peer"),
                ct).ConfigureAwait(false);
            return;
        }

        // Received grows only after a successful write, so the acknowledgement reports bytes
        // actually written.
        incoming.Received += data.Length;
        incoming.Rate.Add(incoming.Received);
        ProgressChanged?.Invoke(
            new TransferProgress(id, incoming.Name, incoming.Size, incoming.Received,
                TransferState.InCorso, null),
            incoming.Rate.Eta(incoming.Size - incoming.Received));

        // Each written chunk is acknowledged with the bytes received so far.
        try
        {
            // If this send throws one of the caught exceptions, it is ignored and the transfer
            // stays open.
            await _send(new MsgWriter(_channel.Progress)
                .Int(id).Long(incoming.Received).ToArray(), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    private async Task FinishAsync(int id, CancellationToken ct)
    {
        Incoming? incoming;
        lock (_incoming)
        {
            // Removing under the lock lets a transfer finish once; a second end, or one after a
            // cancel, returns here.
            if (!_incoming.Remove(id, out incoming))
            {
                return;
            }
        }

        try
        {
            // The stream must be closed first, since it was opened with FileShare.None.
            await incoming.Stream.DisposeAsync().ConfigureAwait(false);
            // Without overwrite, File.Move throws if the final name is now taken, which sends the
            // transfer to the failure path.
            File.Move(incoming.FinalPath + PartialSuffix, incoming.FinalPath);
            Emit(LogSeverity.Info,
                L.T("core.files.received", ("name", Path.GetFileName(incoming.FinalPath))));

            ProgressChanged?.Invoke(
                new TransferProgress(id, Path.GetFileName(incoming.FinalPath),
                    incoming.Size, incoming.Received, TransferState.Completato, null),
                null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Discard(incoming);
            try
            {
                // Send errors here are swallowed, because the local failure has already been
                // reported.
                await FailAsync(id, incoming.Name,
                    L.T("core.files.finalize_failed", ("error", ex.Message)),
                    L.T(_peerLang, "core.files.finalize_failed_peer"),
                    ct).ConfigureAwait(false);
            }
            catch (Exception sendEx) when (sendEx is IOException or ObjectDisposedException)
            {
            }
            return;
        }

        // Sent once the file has its final name, so a link lost here fails no completed transfer.
        await _send(
            new MsgWriter(_channel.Done).Int(id).Bool(true).Str(incoming.FinalPath).ToArray(),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles a cancel from the peer: drops the transfer, deletes its partial file and reports it
    /// as cancelled with the given reason.
    /// </summary>
    private void Abort(int id, string reason)
    {
        Incoming? incoming;
        lock (_incoming)
        {
            if (!_incoming.Remove(id, out incoming))
            {
                return;
            }
        }

        Discard(incoming);
        reason = LocalReason(reason);
        Emit(LogSeverity.Info,
            L.T("core.files.cancelled", ("name", incoming.Name), ("reason", reason)));
        ProgressChanged?.Invoke(
            new TransferProgress(id, incoming.Name, incoming.Size, incoming.Received,
                TransferState.Annullato, reason),
            null);
    }

    /// The reason a cancel gives, in the local language when it is the standard one.
    private static string LocalReason(string reason)
    {
        // A reason equal to the standard cancel text in Italian becomes the same text in the local
        // language; any other reason is kept as sent.
        return reason == L.T(Lang.It, "core.files.cancel_reason") ? L.T("core.files.cancel_reason") : reason;
    }

    /// <summary>
    /// Reports the failure locally with zero sizes and the local message, then sends the peer a
    /// Done message with false and the peer-language message; exceptions from that send reach the
    /// caller.
    /// </summary>
    private async Task FailAsync(int id, string name, string message, string peerMessage,
                                 CancellationToken ct)
    {
        Emit(LogSeverity.Warning, L.T("core.files.failed", ("name", name), ("error", message)));
        ProgressChanged?.Invoke(
            new TransferProgress(id, name, 0, 0, TransferState.Errore, message),
            null);
        await _send(
            new MsgWriter(_channel.Done).Int(id).Bool(false).Str(peerMessage).ToArray(),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each text goes to both events: Log gets the plain text and Line gets it with its severity.
    /// </summary>
    private void Emit(LogSeverity severity, string text)
    {
        Log?.Invoke(text);
        Line?.Invoke(new LogLine(severity, text));
    }

    /// <summary>
    /// Ignores I/O and access errors while closing and deleting, so a partial file can be left
    /// behind.
    /// </summary>
    private static void Discard(Incoming incoming)
    {
        try
        {
            incoming.Stream.Dispose();
            File.Delete(incoming.FinalPath + PartialSuffix);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void Report(int id, CancellationToken ct)
    {
        Incoming? incoming;
        lock (_incoming)
        {
            _incoming.TryGetValue(id, out incoming);
        }

        if (incoming is null)
        {
            return;
        }

        ProgressChanged?.Invoke(
            new TransferProgress(id, incoming.Name, incoming.Size, incoming.Received,
                TransferState.InCorso, null),
            incoming.Rate.Eta(incoming.Size - incoming.Received));
    }

    /// The name alone, without folders, invalid characters or leading dots.
    public static string SafeFileName(string rawName)
    {
        // Backslashes become slashes first, so folder parts in either style are stripped:
        // ..\docs\a.txt gives a.txt.
        var name = Path.GetFileName(rawName.Replace('\\', '/'));
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(ch, '_');
        }

        // Dropping leading dots turns .env into env. A name left empty falls back to a fixed
        // default, and longer names are cut to 150 characters.
        name = name.Trim().TrimStart('.');
        return string.IsNullOrWhiteSpace(name) ? "file-ricevuto" : name[..Math.Min(name.Length, 150)];
    }

    /// A name not taken yet in the folder, numbered the way Windows does: « (2)».
    private static string UniquePath(string path)
    {
        // A name counts as taken when either the final file or its partial file exists.
        if (!File.Exists(path) && !File.Exists(path + PartialSuffix))
        {
            return path;
        }

        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        // For report.pdf this tries report (2).pdf through report (999).pdf, then falls back to a
        // GUID suffix.
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !File.Exists(candidate + PartialSuffix))
            {
                return candidate;
            }
        }

        return Path.Combine(folder, $"{stem} ({Guid.NewGuid():N}){ext}");
    }

    /// <summary>
    /// Closes and deletes every partial file still in the map; finished files have already left the
    /// map and stay on disk.
    /// </summary>
    public void Dispose()
    {
        lock (_incoming)
        {
            foreach (var incoming in _incoming.Values)
            {
                Discard(incoming);
            }
            _incoming.Clear();
        }
    }
}
