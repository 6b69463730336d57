using System.Collections.Concurrent;
using System.IO;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// Sends queued files to a peer one at a time, in chunks, with a window of bytes awaiting acknowledgement.
public sealed class FileSender : IDisposable
{
    /// <summary>
    /// Each chunk message carries at most 64 KiB of file data, and the read stream uses the same
    /// buffer size.
    /// </summary>
    private const int ChunkSize = 64 * 1024;

    // The most bytes sent ahead of the peer's acknowledgements.
    private const long WindowBytes = 1024 * 1024;

    private readonly Func<byte[], CancellationToken, Task> _send;
    private readonly TransferChannel _channel;
    private readonly ConcurrentQueue<string> _queue = [];
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _acknowledged = new(0);
    private readonly Lock _sync = new();
    private readonly Lang _peerLang;

    private Task? _worker;
    private int _nextId;
    private int _currentId;
    private long _confirmedBytes;
    private bool _cancelCurrent;

    public FileSender(Func<byte[], CancellationToken, Task> send,
                      TransferChannel? channel = null, Lang peerLang = Lang.It)
    {
        _send = send;
        _channel = channel ?? TransferChannel.Upload;
        _peerLang = peerLang;
    }

    public event Action<TransferProgress, TimeSpan?>? ProgressChanged;

    public int PendingCount => _queue.Count;

    /// <summary>
    /// Only existing files are queued. Folders are reported as an error with id -1, and paths that
    /// do not exist are dropped silently.
    /// </summary>
    public void Enqueue(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                _queue.Enqueue(path);
            }
            else if (Directory.Exists(path))
            {
                ProgressChanged?.Invoke(
                    new TransferProgress(-1, Path.GetFileName(path), 0, 0,
                        TransferState.Errore,
                        L.T("core.files.folders_not_sent")),
                    null);
            }
        }

        // The lock keeps a single worker running. A call made while the worker is still draining
        // the queue only adds paths to it.
        lock (_sync)
        {
            if (_worker is { IsCompleted: false })
            {
                return;
            }

            _worker = Task.Run(() => ProcessQueueAsync(_cts.Token));
        }
    }

    /// <summary>
    /// Cancellation is only noticed between chunks. Releasing the semaphore wakes a sender parked
    /// on the window so it checks its loop condition again.
    /// </summary>
    public void CancelCurrent()
    {
        lock (_sync)
        {
            _cancelCurrent = true;
        }
        _acknowledged.Release();
    }

    public void OnProgressAck(int id, long receivedBytes)
    {
        lock (_sync)
        {
            // An ack carrying another file's id is ignored, so a late ack cannot open the window
            // for the next file.
            if (id != _currentId)
            {
                return;
            }
            _confirmedBytes = receivedBytes;
        }
        _acknowledged.Release();
    }

    public void OnDone(int id, bool success, string message)
    {
        // Success needs no event because the sender already reported completion after sending End.
        if (success)
        {
            return;
        }

        // A failure is reported with the peer's message.
        ProgressChanged?.Invoke(
            new TransferProgress(id, message, 0, 0, TransferState.Errore, message),
            null);
    }

    private async Task ProcessQueueAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Taken under the lock Enqueue checks the worker with, so a worker that finds the
            // queue empty is gone before a new path can be left to it.
            string? path;
            lock (_sync)
            {
                if (!_queue.TryDequeue(out path))
                {
                    _worker = null;
                    return;
                }
            }
            try
            {
                await SendFileAsync(path, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the worker token through Dispose stops the whole queue. Any other
                // failure is reported and the next file is tried.
                break;
            }
            catch (Exception ex)
            {
                ProgressChanged?.Invoke(
                    new TransferProgress(_currentId, Path.GetFileName(path), 0, 0,
                        TransferState.Errore, ex.Message),
                    null);
            }
        }
    }

    private async Task SendFileAsync(string path, CancellationToken ct)
    {
        var info = new FileInfo(path);
        var name = info.Name;
        var id = Interlocked.Increment(ref _nextId);

        // Per-file state is reset under the lock, so acks and cancel requests meant for the
        // previous file do not apply here.
        lock (_sync)
        {
            _currentId = id;
            _confirmedBytes = 0;
            _cancelCurrent = false;
        }

        var rate = new TransferRate();
        await _send(
            new MsgWriter(_channel.Start).Int(id).Str(name).Long(info.Length).ToArray(),
            ct).ConfigureAwait(false);
        ProgressChanged?.Invoke(
            new TransferProgress(id, name, info.Length, 0, TransferState.InCorso, null),
            null);

        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, useAsync: true);
        var buffer = new byte[ChunkSize];
        long sent = 0;

        while (true)
        {
            lock (_sync)
            {
                if (_cancelCurrent)
                {
                    _cancelCurrent = false;
                    // Await is not allowed inside a lock body, so the cancel message is sent
                    // without waiting for it to complete.
                    _ = _send(
                        new MsgWriter(_channel.Cancel).Int(id)
                            .Str(L.T(_peerLang, "core.files.cancel_reason")).ToArray(),
                        CancellationToken.None);
                    ProgressChanged?.Invoke(
                        new TransferProgress(id, name, info.Length, sent,
                            TransferState.Annullato, null),
                        null);
                    return;
                }
            }

            var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            using (var writer = new MsgWriter(_channel.Chunk))
            {
                writer.Int(id).Int(read).Raw(buffer, 0, read);
                await _send(writer.ToArray(), ct).ConfigureAwait(false);
            }

            sent += read;
            rate.Add(sent);
            ProgressChanged?.Invoke(
                new TransferProgress(id, name, info.Length, sent, TransferState.InCorso, null),
                rate.Eta(info.Length - sent));

            // A full window waits for the peer to acknowledge.
            while (sent - Volatile.Read(ref _confirmedBytes) >= WindowBytes && !ct.IsCancellationRequested
                   && !Volatile.Read(ref _cancelCurrent))
            {
                // With a 1 MiB window and 64 KiB chunks, at most 16 chunks (1,048,576 / 65,536) go
                // out without an acknowledgement. Each wait times out after 30 seconds and the
                // condition is checked again instead of blocking forever; a cancel ends the wait.
                await _acknowledged.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            }
        }

        await _send(new MsgWriter(_channel.End).Int(id).ToArray(), ct).ConfigureAwait(false);
        ProgressChanged?.Invoke(
            new TransferProgress(id, name, info.Length, sent, TransferState.Completato, null),
            null);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        _acknowledged.Dispose();
    }
}
