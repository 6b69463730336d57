/*
 * Serves a peer's file requests: directory listings, and downloads that run through a FileSender
 * on the download channel. HandleAsync dispatches on the message type. List requests are answered
 * directly as ListResponse messages through the send delegate. Download requests, cancels,
 * progress and completion acknowledgements are passed to the sender. Enabled gates listing and
 * downloads. When it is off, a list request gets an error reply, but a download request is only
 * logged locally. Text meant for the peer uses the peer's language. Local log text goes out
 * through Emit on the Log and Line events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>
/// Remote file plumbing. Handles download (the computer sends files
/// to the remote client) and remote listing.
/// </summary>
public sealed class RemoteFileService : IDisposable
{
    /// <summary>
    /// This cap counts folders before files. A folder with 2000 or more visible subfolders
    /// therefore lists no files at all.
    /// </summary>
    private const int MaxEntries = 2000;

    private readonly FileSender _sender;
    /// <summary>
    /// Language for strings sent to the peer. Local log messages use the lookup without a language
    /// argument.
    /// </summary>
    private readonly Lang _peerLang;

    /// <summary>
    /// The flag is read on each request, so changing it affects the next list or download request.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public event Action<TransferProgress, TimeSpan?>? ProgressChanged;
    public event Action<string>? Log;
    public event Action<LogLine>? Line;

    public RemoteFileService(
        Func<byte[], CancellationToken, Task> send,
        Lang peerLang = Lang.It)
    {
        _peerLang = peerLang;
        _sender = new FileSender(send, TransferChannel.Download, peerLang);
        // The sender's progress is re-raised through this service's own event, so subscribers
        // never deal with the FileSender directly.
        _sender.ProgressChanged += (progress, eta) => ProgressChanged?.Invoke(progress, eta);
        // Listing replies use the same delegate the sender was given, so both travel over one
        // transport.
        Send = send;
    }

    private Func<byte[], CancellationToken, Task> Send { get; }

    /// <summary>Handles a remote file command.</summary>
    public async Task HandleAsync(MsgReader reader, CancellationToken ct)
    {
        // Message types not listed below are ignored without a reply.
        switch (reader.Type)
        {
            case MsgType.ListRequest:
                // Fields are read in wire order: request ID first, then path.
                await ListAsync(reader.Int(), reader.Str(), ct).ConfigureAwait(false);
                break;

            case MsgType.DownloadRequest:
                Download(reader.Str());
                break;
            case MsgType.DownloadCancel:
                _sender.CancelCurrent();
                break;
            case MsgType.DownloadProgress:
                // The peer's acknowledgement is forwarded as an int followed by a long, read in
                // that order.
                _sender.OnProgressAck(reader.Int(), reader.Long());
                break;
            case MsgType.DownloadDone:
                _sender.OnDone(reader.Int(), reader.Bool(), reader.Str());
                break;
        }
    }

    private void Download(string path)
    {
        // When disabled, the peer gets no reply here. Only a local warning is emitted.
        if (!Enabled)
        {
            Emit(LogSeverity.Warning, L.T("core.files.download_disabled"));
            return;
        }
        // File.Exists is false for directories, so a folder path is reported as missing.
        if (!File.Exists(path))
        {
            Emit(LogSeverity.Warning, L.T("core.files.download_missing", ("path", path)));
            return;
        }
        Emit(LogSeverity.Info, L.T("core.files.downloading", ("name", Path.GetFileName(path))));
        // The path goes to the sender as a single-element collection.
        _sender.Enqueue([path]);
    }

    private async Task ListAsync(int requestId, string path, CancellationToken ct)
    {
        if (!Enabled)
        {
            // The reply still echoes the request ID and path, so the peer can match it to the
            // request it sent.
            await SendListingAsync(
                requestId,
                path,
                null,
                Array.Empty<RemoteEntry>(),
                L.T(_peerLang, "core.files.access_disabled"),
                ct).ConfigureAwait(false);
            return;
        }

        try
        {
            // An empty or whitespace path asks for the root list. It is answered with an empty
            // path and no parent.
            if (string.IsNullOrWhiteSpace(path))
            {
                Emit(LogSeverity.Info, L.T("core.files.browsing_roots"));
                await SendListingAsync(
                    requestId,
                    string.Empty,
                    null,
                    Roots(_peerLang),
                    null,
                    ct).ConfigureAwait(false);
                return;
            }

            // A malformed path can throw here or during enumeration. IO, access and argument
            // exceptions are caught below and returned as the listing error. Anything else
            // propagates to the caller of HandleAsync.
            var directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                await SendListingAsync(
                    requestId,
                    path,
                    null,
                    Array.Empty<RemoteEntry>(),
                    L.T(_peerLang, "core.files.folder_not_found"),
                    ct).ConfigureAwait(false);
                return;
            }
            var entries = new List<RemoteEntry>();
            foreach (var sub in directory.EnumerateDirectories())
            {
                // Hidden entries are skipped in both loops and do not count toward MaxEntries.
                if (!sub.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    entries.Add(new RemoteEntry(sub.Name, sub.FullName, true, 0, sub.LastWriteTime));
                    // Checking after the add stops the list at exactly MaxEntries folders.
                    if (entries.Count >= MaxEntries)
                    {
                        break;
                    }
                }
            }
            foreach (var file in directory.EnumerateFiles())
            {
                if (!file.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    // Checked before adding, as folders may have filled the cap already.
                    if (entries.Count >= MaxEntries)
                    {
                        break;
                    }
                    entries.Add(new RemoteEntry(file.Name, file.FullName, false, file.Length, file.LastWriteTime));
                }
            }
            Emit(LogSeverity.Info, L.T("core.files.browsing", ("path", directory.FullName)));
            // The full path and parent are resolved before sending. At a drive root the parent is
            // null, which goes out as an empty string.
            await SendListingAsync(
                requestId,
                directory.FullName,
                directory.Parent?.FullName,
                entries,
                null,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The exception text is sent as it is, without using the peer's language.
            await SendListingAsync(
                requestId,
                path,
                null,
                Array.Empty<RemoteEntry>(),
                ex.Message,
                ct).ConfigureAwait(false);
        }
    }

    /// <summary>Display root list: the main user folders plus a separate item per drive.</summary>
    private static List<RemoteEntry> Roots(Lang lang)
    {
        // Order of the list: Desktop, Documents, the user profile, Downloads, then each ready
        // drive. Folders that do not exist are left out.
        var roots = new List<RemoteEntry>();
        void AddFolder(Environment.SpecialFolder folder, string label)
        {
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                roots.Add(new RemoteEntry(label, path, true, 0, Directory.GetLastWriteTime(path)));
            }
        }
        AddFolder(Environment.SpecialFolder.DesktopDirectory, L.T(lang, "core.files.root_desktop"));
        AddFolder(Environment.SpecialFolder.MyDocuments, L.T(lang, "core.files.root_documents"));
        AddFolder(Environment.SpecialFolder.UserProfile, L.T(lang, "core.files.root_user"));
        // Downloads is built from the profile path rather than taken from a SpecialFolder value.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads))
        {
            roots.Add(new RemoteEntry(L.T(lang, "core.files.root_downloads"), downloads, true, 0, Directory.GetLastWriteTime(downloads)));
        }
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready, such as an empty removable slot, are skipped.
                if (!drive.IsReady)
                {
                    continue;
                }
                // A drive with a volume label shows as "Label (D:\)". Without a label it shows
                // just the drive name, such as "C:\".
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.Name
                    : $"{drive.VolumeLabel} ({drive.Name})";
                // Drive entries use the current time as their modified time instead of reading it
                // from the disk.
                roots.Add(new RemoteEntry(label, drive.RootDirectory.FullName, true, 0, DateTimeOffset.Now));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A removable drive can disappear between discovery and listing.
            }
        }
        return roots;
    }

    private async Task SendListingAsync(
        int requestId,
        string path,
        string? parent,
        IReadOnlyList<RemoteEntry> entries,
        string? error,
        CancellationToken ct)
    {
        // The writer is created before the try block, so the finally block disposes it even if
        // Send throws.
        var writer = new MsgWriter(MsgType.ListResponse);
        try
        {
            // Layout: request ID, path, parent (empty if none), error (empty if none), entry
            // count. Each entry then follows as name, full path, directory flag, size and modified
            // time in Unix seconds.
            writer.Int(requestId).Str(path).Str(parent ?? string.Empty)
                .Str(error ?? string.Empty).Int(entries.Count);
            foreach (var entry in entries)
            {
                writer.Str(entry.Name).Str(entry.FullPath).Bool(entry.IsDirectory)
                    .Long(entry.Size).Long(entry.Modified.ToUnixTimeSeconds());
            }
            await Send(writer.ToArray(), ct).ConfigureAwait(false);
        }
        finally
        {
            writer?.Dispose();
        }
    }

    private void Emit(LogSeverity severity, string text)
    {
        // Both events receive the same text: once as a plain string and once tagged with its
        // severity.
        Log?.Invoke(text);
        Line?.Invoke(new LogLine(severity, text));
    }

    /// <summary>
    /// Only the sender is disposed. The send delegate is not owned by this service.
    /// </summary>
    public void Dispose() => _sender.Dispose();
}
