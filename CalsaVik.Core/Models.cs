using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>
/// One file-transfer flow (upload or download): the protocol message types
/// the transfer loop acts on when a file chunk or control frame arrives.
/// </summary>
public sealed record TransferChannel(
    MsgType Start, MsgType Chunk, MsgType End, MsgType Cancel, MsgType Progress, MsgType Done)
{
    public static readonly TransferChannel Upload = new(
        MsgType.FileStart, MsgType.FileChunk, MsgType.FileEnd, MsgType.FileCancel,
        MsgType.FileProgress, MsgType.FileDone);

    public static readonly TransferChannel Download = new(
        MsgType.DownloadStart, MsgType.DownloadChunk, MsgType.DownloadEnd, MsgType.DownloadCancel,
        MsgType.DownloadProgress, MsgType.DownloadDone);

    /// <summary>
    /// Progress and Done return false.
    /// </summary>
    public bool HandlesIncoming(MsgType type)
        => type == Start || type == Chunk || type == End || type == Cancel;
}

/// <summary>Một mục trong thư mục của máy kia (hoặc của chính mình).</summary>
public sealed record RemoteEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Size,
    DateTimeOffset Modified);

/// <summary>Danh sách thư mục trả về từ <see cref="MsgType.ListResponse"/>.</summary>
public sealed record RemoteListing(
    string Path,
    string ParentPath,
    IReadOnlyList<RemoteEntry> Entries,
    string? Error);

/// <summary>Một bản cập nhật của trạng thái một lần truyền — để hiển thị cho người dùng.</summary>
public sealed record TransferProgress(
    int Id,
    string FileName,
    long TotalBytes,
    long TransferredBytes,
    TransferState State,
    string? Message = null)
{
    /// <summary>
    /// Integer division truncates: 999 of 1000 bytes shows 99. The clamp caps an overshoot at 100.
    /// </summary>
    public int Percent => TotalBytes > 0
        ? (int)Math.Clamp(TransferredBytes * 100 / TotalBytes, 0, 100)
        : 0;

    /// <summary>Co kích thước an toàn cho từng hàng transfer trong UI (tránh hiển thị 2048 MB).</summary>
    public static string FormatSize(long bytes)
        => bytes >= 1_048_576 ? bytes >= 1_073_741_824
            ? L.T("core.size.gb", ("size", (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0")))
            : L.T("core.size.mb", ("size", (bytes / 1024.0 / 1024.0).ToString("0.0")))
            : bytes >= 1024
                ? L.T("core.size.kb", ("size", (bytes / 1024.0).ToString("0")))
                : L.Plural("core.size.bytes", bytes);

    public static string? FormatEta(TimeSpan? eta)
        => eta?.TotalSeconds < 1
            ? L.T("core.eta.under_second")
            : eta?.TotalHours >= 1
                ? L.T("core.eta.hours_minutes", ("hours", (int)eta.Value.TotalHours), ("minutes", eta.Value.Minutes.ToString("00")))
                : eta?.TotalMinutes >= 1
                    ? L.T("core.eta.minutes_seconds", ("minutes", (int)eta.Value.TotalMinutes), ("seconds", eta.Value.Seconds.ToString("00")))
                    : eta is { } t ? L.T("core.eta.seconds", ("seconds", (int)t.TotalSeconds)) : null;
}

/// <summary>
/// Ước lượng băng thông bằng cửa sổ trượt 4 giây trên đồng hồ đơn điệu — ETA
/// không bị nhảy theo NTP và không phụ thuộc nhịp gọi.
/// </summary>
public sealed class TransferRate
{
    private readonly Queue<(long Ms, long Bytes)> _samples = new();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    public void Add(long transferredBytes)
    {
        _samples.Enqueue((_clock.ElapsedMilliseconds, transferredBytes));
        // At least two samples are always kept, even older than 4 s, so a stalled transfer still
        // reports a rate from its last two points rather than zero.
        while (_samples.Count > 2 && _clock.ElapsedMilliseconds - _samples.Peek().Ms > 4_000)
            _samples.Dequeue();
    }

    public double BytesPerSecond
    {
        get
        {
            if (_samples.Count < 2) return 0;
            var (firstMs, firstBytes) = _samples.Peek();
            var (lastMs, lastBytes) = _samples.Last();
            var seconds = (lastMs - firstMs) / 1000.0;
            // Two samples taken in the same millisecond give zero seconds, and a byte count that
            // went down would give a negative rate; both report 0.
            return seconds <= 0 ? 0 : Math.Max(0, (lastBytes - firstBytes) / seconds);
        }
    }

    public TimeSpan? Eta(long remainingBytes)
    {
        var rate = BytesPerSecond;
        // Null until at least two samples span a positive interval with a positive rate.
        return rate <= 0 ? null : TimeSpan.FromSeconds(remainingBytes / rate);
    }
}

/// <summary>Một bản cập nhật để UI hiện cho người dùng.</summary>
public sealed record UpdateOffer(UpdateManifest Manifest, UpdateFile File)
{
    public Version Version => Manifest.ParsedVersion;
    public string VersionText => AppUpdate.Format(Version);
}
