using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalsaVik.Core;

namespace CalsaVik.Ui;

/// A form's view of its own company's branding and how it keeps it current.
/// A branding fetched once per process would keep one company's logo when the next
/// session belongs to another company, so each form asks for the scope it is showing now.
public sealed class BrandingController : IDisposable
{
    private readonly Func<string?> _scope;
    private readonly Func<string?> _cacheScope;
    private readonly string _cachePath;
    private readonly Func<CompanyBranding?, CancellationToken, Task<CompanyBranding?>> _fetch;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 60_000 };
    private CancellationTokenSource? _pending;
    private string? _active;
    private CompanyBranding? _current;
    private bool _disposed;

    public BrandingController(
        Form form, Func<string?> scope,
        Func<CompanyBranding?, CancellationToken, Task<CompanyBranding?>> fetch,
        string cacheFile, Func<string?>? cacheScope = null)
    {
        _scope = scope;
        // The cache is keyed on cacheScope when one is given, else on the scope itself.
        _cacheScope = cacheScope ?? scope;
        _cachePath = Path.Combine(AppPaths.UserFolder, cacheFile);
        _fetch = fetch;
        _timer.Tick += async (_, _) => await RefreshAsync();
        // The first refresh is scheduled once the window exists. A timer alone
        // leaves the logo blank until the first tick after open - a full minute
        // in which the title bar and Settings button already carry the brand.
        form.HandleCreated += (_, _) =>
            form.BeginInvoke(new Action(async () => await RefreshAsync()));
        form.Disposed += (_, _) => Dispose();
        _timer.Start();
    }

    public async Task RefreshAsync()
    {
        if (_disposed) return;
        var scope = _scope();
        if (scope != _active)
        {
            // A fetch still running for the previous scope is cancelled, and the cached brand for
            // the new scope is applied at once.
            _pending?.Cancel();
            _pending = null;
            _active = scope;
            // A null scope clears the brand and starts no fetch.
            _current = scope == null ? null : LoadCache();
            PlankTheme.ApplyBranding(_current);
        }
        // Only one fetch runs at a time, so a timer tick during a slow fetch does nothing.
        if (scope == null || _pending != null) return;
        var cts = new CancellationTokenSource();
        try
        {
            _pending = cts;
            CompanyBranding? fresh;
            // The finally clears _pending only if it still holds this source. After a scope change
            // a newer fetch may own it and must stay guarded. Clearing happens before the outer
            // Dispose, so _pending never holds a disposed source that a later Cancel would hit.
            try
            {
                fresh = await _fetch(_current, cts.Token);
                // The scope is read again after the await. A result for a company the form no
                // longer shows is dropped.
                if (_disposed || cts.IsCancellationRequested || scope != _scope()) return;
                _current = fresh;
                PlankTheme.ApplyBranding(fresh);
                SaveCache();
            }
            // A failed fetch keeps the logo already on screen.
            catch (Exception ex) when (ex is IOException or SocketException
                or RelayException or OperationCanceledException or InvalidOperationException
                or HttpRequestException) { }
            finally { if (ReferenceEquals(_pending, cts)) _pending = null; }
        }
        finally { cts?.Dispose(); }
    }

    /// Keys the cache to the scope it was saved for.
    private string CacheKey => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(_cacheScope() ?? "")));

    private CompanyBranding? LoadCache()
    {
        try
        {
            // A file over 360 KiB counts as no cache.
            if (!File.Exists(_cachePath) || new FileInfo(_cachePath).Length > 360 * 1024) return null;
            var cached = JsonSerializer.Deserialize<Cached>(File.ReadAllText(_cachePath));
            // The single file holds one scope at a time. An entry saved for another scope, or more
            // than 7 days old, is ignored.
            return cached != null && cached.Scope == CacheKey
                   && DateTimeOffset.UtcNow - cached.SavedUtc < TimeSpan.FromDays(7)
                ? CompanyBranding.Parse(cached.Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    private void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.UserFolder);
            // Writing to .tmp and then moving it over the file means a reader never sees a
            // half-written cache.
            File.WriteAllText(_cachePath + ".tmp", JsonSerializer.Serialize(
                new Cached(CacheKey, DateTimeOffset.UtcNow, _current?.ToJson() ?? "null")));
            File.Move(_cachePath + ".tmp", _cachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
        // The source itself is disposed by the RefreshAsync call that created it.
        _pending?.Cancel();
    }

    private sealed record Cached(string Scope, DateTimeOffset SavedUtc, string Json);
}
