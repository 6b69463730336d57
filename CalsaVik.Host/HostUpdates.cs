using CalsaVik.Core;
using CalsaVik.Core.Localization;

namespace CalsaVik.Host;

/// <summary>
/// The host's half of the update conversation.
/// The admin-installed copy hands off to the system's update task instead of
/// replacing itself, then watches the installed file for a newer version.
///
/// The ad-hoc copy is the other case: it has no updater of its own. It pulls
/// and installs itself, gated on whether the file it's replacing is ours to
/// touch, and the process can then quit.
/// </summary>
internal sealed class HostUpdates
{
    private static readonly TimeSpan WatchInterval = TimeSpan.FromMinutes(1);

    private readonly bool _installed;
    private readonly RelayEndpoint _endpoint;
    private readonly UpdateLoop _loop;
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread; one minute gives an interval of 60000
    /// ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = (int)WatchInterval.TotalMilliseconds };
    private bool _ready;

    public HostUpdates(RelayEndpoint endpoint, bool installed)
    {
        _endpoint = endpoint;
        _installed = installed;

        if (installed)
        {
            _loop = new UpdateLoop(endpoint, AppUpdate.Product("host"), AskSystemAsync);
        }
        else
        {
            // Random.Next excludes its upper bound, so the first check comes 15 to 44 seconds
            // after start.
            _loop = new UpdateLoop(endpoint, AppUpdate.Product("host"), ReplaceHereAsync);
            // A burst of restarts shouldn't be many PCs asking at once, and
            // staggering the first check off process start does it at no cost.
            _loop.FirstCheck = TimeSpan.FromSeconds(Random.Shared.Next(15, 45));
        }

        _loop.Line += line => Emit(line.Severity, line.Text);
        _watch.Tick += (_, _) => CheckInstalledFile();
    }

    public event Action<string>? Log;
    public event Action<LogLine>? Line;

    /// <summary>
    /// A newer version is in place. Fires with the version, after which the
    /// process should end.
    /// </summary>
    public event Action<string>? Ready;

    public static bool Available => AppUpdate.Enabled;

    public void Start(CancellationToken ct)
    {
        // With updates disabled or no endpoint configured, neither the timer nor the loop ever
        // starts.
        if (!Available || !_endpoint.IsConfigured)
        {
            return;
        }

        if (!_installed)
        {
            var exe = Environment.ProcessPath;
            if (exe != null)
            {
                // Only the ad-hoc copy replaces itself, so only it clears old copies, and that is
                // skipped when the process path is unknown.
                SelfUpdate.CleanupOldCopies(exe);
            }
        }

        if (_installed)
        {
            _watch.Start();
        }

        // Start returns without waiting for the loop.
        _loop.RunAsync(ct);
    }

    /// <summary>Only the ad-hoc copy's loop can be held off.</summary>
    public bool Paused
    {
        // Setting this on the installed copy has no effect.
        set { if (!_installed) { _loop.Paused = value; } }
    }

    /// <summary>Checks for an update now rather than waiting for the next
    /// scheduled check.</summary>
    public void CheckUrgently() => _loop.CheckNow();

    private Task<bool> AskSystemAsync(UpdateOffer offer, CancellationToken ct)
    {
        var started = Installation.RunUpdateTask();
        Emit(LogSeverity.Info, started
            ? L.T("host.update.handed_to_windows", ("version", offer.VersionText))
            : L.T("host.update.windows_within_hour", ("version", offer.VersionText)));

        // Returning false lets the loop carry on checking.
        return Task.FromResult(false);
    }

    private async Task<bool> ReplaceHereAsync(UpdateOffer offer, CancellationToken ct)
    {
        var exe = Environment.ProcessPath!;
        if (!SelfUpdate.CanReplace(exe))
        {
            // The file can't be replaced from here; say so and stop.
            Emit(LogSeverity.Warning, L.T("host.update.cannot_replace", ("version", offer.VersionText)));
            return true;
        }

        await SelfUpdate.ApplyAsync(_endpoint, offer, exe, ct).ConfigureAwait(false);
        // Ready is raised only once ApplyAsync has finished without throwing.
        Ready?.Invoke(offer.VersionText);
        return true;
    }

    private void Emit(LogSeverity severity, string text)
    {
        Log?.Invoke(text);
        Line?.Invoke(new LogLine(severity, text));
    }

    /// <summary>
    /// The installed copy only. The file is swapped under us and nothing here
    /// gets told; reading our own assembly's version would stay stale. One
    /// check a minute is all it costs.
    /// </summary>
    private void CheckInstalledFile()
    {
        // Only a strictly newer installed version counts; an absent or equal one leaves the watch
        // running.
        if (_ready || Installation.InstalledVersion is not { } installed
            || installed <= AppUpdate.CurrentVersion)
        {
            return;
        }

        // The flag is set and the timer stopped before Ready is raised, so it fires at most once.
        _ready = true;
        _watch.Stop();
        Ready?.Invoke(AppUpdate.Format(installed));
    }
}
