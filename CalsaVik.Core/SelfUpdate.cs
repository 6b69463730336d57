using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>
/// Installing a downloaded release over the running executable. Windows lets the running copy
/// be renamed but not written; the replacement only takes effect after a restart, and the
/// renamed original gets cleaned up on the start after that.
/// </summary>
public static class SelfUpdate
{
	/// <summary>Whether the executable can be replaced. Probes with a create-and-remove, so a
	/// read-only folder (Program Files) and a permission problem are both noticed without
	/// writing anything real.</summary>
	public static bool CanReplace(string executable)
	{
		// The random name keeps concurrent probes apart. DeleteOnClose removes the file when it is
		// disposed.
		var probe = Path.Combine(Path.GetDirectoryName(executable)!, $".calsavik-{Guid.NewGuid():N}.tmp");
		try
		{
			using var file = File.Create(probe, 1, FileOptions.DeleteOnClose);
			return true;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
	}

	/// <summary>Downloads the new executable next to the running one and swaps it in by
	/// rename; the caller restarts.</summary>
	public static async Task ApplyAsync(RelayEndpoint directory, UpdateOffer offer,
		string executable, CancellationToken ct)
	{
		// The download sits in the executable's folder, so the later move stays a rename within
		// one folder.
		var download = executable + ".download";
		await UpdateClient.DownloadAsync(directory, offer, download, ct).ConfigureAwait(false);
		Replace(executable, download);
	}

	/// <summary>Moves the running executable aside and puts the replacement in its place: the
	/// one rename Windows allows, and the one it allows for a running file. Restores the
	/// original when the second rename fails, so nothing is left half done.</summary>
	public static void Replace(string executable, string replacement)
	{
		// The tick suffix gives each set-aside copy a new name. It matches the ".old-*" pattern
		// that CleanupOldCopies removes.
		var old = $"{executable}.old-{DateTime.UtcNow.Ticks}";
		File.Move(executable, old);
		try { File.Move(replacement, executable); }
		catch
		{
			// This puts the original back under its own name before the failure propagates.
			File.Move(old, executable);
			throw;
		}
	}

	/// <summary>Removes what a previous run left behind: our renames, and a download that was
	/// interrupted before its own cleanup could run. A copy still held open won't go; the next
	/// run gets another chance.</summary>
	public static void CleanupOldCopies(string executable)
	{
		var folder = Path.GetDirectoryName(executable);
		if (folder is null || !Directory.Exists(folder)) return;
		var name = Path.GetFileName(executable);
		try
		{
			// The running executable's own name matches neither pattern. Any file that fails to
			// delete is skipped.
			foreach (var path in Directory.EnumerateFiles(folder, name + ".old-*")
				.Concat(Directory.EnumerateFiles(folder, name + ".download")))
				UpdateClient.TryDelete(path);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

	/// <summary>Starts the new executable with the given arguments.</summary>
	public static void Restart(string executable, string arguments)
		=> Process.Start(new ProcessStartInfo(executable, arguments)
		{
			UseShellExecute = true,
			WorkingDirectory = Path.GetDirectoryName(executable) ?? string.Empty,
		});
}
