using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>
/// Periodic update probe: once shortly after start, then hourly with jitter, durable
/// across failures; CheckNow pulls the check forward (throttled). What happens to a found
/// release is decided by a callback.
/// </summary>
public sealed class UpdateLoop
{
	private static readonly TimeSpan MinimumSpacing = TimeSpan.FromMinutes(2);

	/// <summary>
	/// A maximum count of 1 collapses repeated CheckNow calls into one pending wake.
	/// </summary>
	private readonly SemaphoreSlim _wake = new(0, 1);
	private CancellationTokenSource? _work;
	private volatile bool _paused;
	/// <summary>
	/// Half of MinValue lets the first CheckNow through, and the subtraction from TickCount64
	/// cannot overflow.
	/// </summary>
	private long _lastCheck = long.MinValue / 2;

	public UpdateLoop(RelayEndpoint directory, string product,
		Func<UpdateOffer, CancellationToken, Task<bool>> apply)
	{
		_directory = directory;
		_product = product;
		_apply = apply;
		// The first check comes 60 to 299 seconds after start, so clients started together don't
		// probe at once.
		FirstCheck = TimeSpan.FromSeconds(Random.Shared.Next(60, 300));
		Interval = TimeSpan.FromHours(1);
	}

	/// <summary>What happens to a found release: takes it (download and install) and returns
	/// true to stop probing because a restart is coming.</summary>
	private readonly Func<UpdateOffer, CancellationToken, Task<bool>> _apply;

	private RelayEndpoint _directory;
	private string _product;

	/// <summary>The delay before the first check.</summary>
	public TimeSpan FirstCheck { get; set; }

	/// <summary>The steady-state interval between checks.</summary>
	public TimeSpan Interval { get; init; }

	/// <summary>What the loop reports, as plain text and as a log line.</summary>
	public event Action<string>? Log;

	public event Action<LogLine>? Line;

	/// <summary>Whether to hold off on checks; polled between checks, and setting it aborts a
	/// check or download in progress.</summary>
	public bool Paused
	{
		get => _paused;
		set
		{
			_paused = value;
			if (!value) return;
			// The loop may already have disposed this source. Cancelling then throws
			// ObjectDisposedException, which is ignored.
			try { _work?.Cancel(); }
			catch (ObjectDisposedException) { }
		}
	}

	/// <summary>Pulls the next check forward, subject to a spacing so repeated presses don't
	/// hammer the relay.</summary>
	public void CheckNow()
	{
		// Spacing is measured from the start of the last check, so CheckNow is ignored for 2
		// minutes after one begins.
		if (Environment.TickCount64 - Interlocked.Read(ref _lastCheck) < MinimumSpacing.TotalMilliseconds)
			return;
		try { _wake.Release(); }
		catch (SemaphoreFullException) { }
	}

	/// <summary>Runs until cancelled or an applied update ends the probing.</summary>
	public async Task RunAsync(CancellationToken ct)
	{
		var wait = FirstCheck;
		string? lastError = null;
		while (true)
		{
			// This wakes on timeout or on CheckNow. A timeout's false result is ignored.
			try { await _wake.WaitAsync(wait, ct).ConfigureAwait(false); }
			catch (OperationCanceledException) { break; }
			// While paused, the flag is polled every minute.
			if (_paused) { wait = TimeSpan.FromMinutes(1); continue; }
			using var work = CancellationTokenSource.CreateLinkedTokenSource(ct);
			_work = work;
			// A pause set after the check above found no source to cancel.
			if (_paused) work.Cancel();
			Interlocked.Exchange(ref _lastCheck, Environment.TickCount64);
			// Cancellation from ct ends the loop. Other cancellations, such as a pause or a
			// timeout, retry after 2 minutes.
			try
			{
				var offer = await UpdateClient.CheckAsync(_directory, _product, work.Token)
					.ConfigureAwait(false);
				// The next wait is set before applying. If apply returns false, probing continues
				// at the normal pace.
				wait = Jitter(Interval);
				lastError = null;
				if (offer is null) continue;
				Emit(LogSeverity.Info, L.T("core.update.available", ("version", offer.VersionText)));
				if (await _apply(offer, work.Token).ConfigureAwait(false)) break;
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
			catch (OperationCanceledException) { wait = TimeSpan.FromMinutes(2); }
			catch (RelayException e) when (e.Error is RelayError.Busy or RelayError.RateLimited)
			{
				// Gentler than a failure: the relay is fine.
				wait = TimeSpan.FromMinutes(Random.Shared.Next(3, 11));
			}
			catch (RelayException e) when (e.Error == RelayError.BadRequest)
			{
				// An older relay doesn't know UpdateCheck: keep probing quietly at the normal pace.
				wait = Jitter(Interval);
			}
			catch (Exception e) when (e is IOException or SocketException or InvalidDataException
				or UpdateException or RelayException or UnauthorizedAccessException
				or AuthenticationException)
			{
				// Log when the cause changes, back off and keep going; nothing here ends the loop.
				if (e.Message != lastError)
					Emit(LogSeverity.Warning, e is UpdateException
						? L.T("core.update.warning", ("error", e.Message))
						: L.T("core.update.failed", ("error", e.Message)));
				// This resets only on success, so a repeating failure is logged once until its
				// message changes.
				lastError = e.Message;
				wait = TimeSpan.FromMinutes(30);
			}
			finally { _work = null; }
		}
	}

	private void Emit(LogSeverity severity, string text)
	{
		Log?.Invoke(text);
		Line?.Invoke(new LogLine(severity, text));
	}

	/// <summary>
	/// The result is plus or minus 10%. One hour becomes 54 to 66 minutes.
	/// </summary>
	private static TimeSpan Jitter(TimeSpan interval)
		=> interval * (0.9 + Random.Shared.NextDouble() * 0.2);
}
