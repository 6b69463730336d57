using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>
/// Runs one typed command in Cmd or PowerShell for a commands session: output is streamed as it
/// comes, the run is bounded by its timeout and can be cancelled, and output past
/// <see cref="MaxOutput"/> is dropped and reported as truncated.
/// </summary>
public static class CommandRunner
{
    /// <summary>The longest a command may run; a viewer's timeout is clamped to it.</summary>
    public static readonly TimeSpan MaxTimeout = TimeSpan.FromMinutes(30);

    /// <summary>Longest command text, in characters.</summary>
    public const int MaxLength = 8 * 1024;

    /// <summary>Output characters passed on for one command; the rest is read and dropped.</summary>
    public const int MaxOutput = 1024 * 1024;

    /// <summary>Line breaks as "\n", surrounding blanks trimmed, capped at <see cref="MaxLength"/>.</summary>
    public static string Normalize(string? text)
    {
        var unified = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        return unified.Length > MaxLength ? unified[..MaxLength] : unified;
    }

    /// <summary>
    /// Runs the command and returns how it ended. <paramref name="output"/> receives each piece of
    /// output with true for the error stream. An empty command is refused; a shell that cannot start
    /// is FailedToStart; the timeout and <paramref name="ct"/> end the process tree. The result's
    /// message is in <paramref name="lang"/>, the viewer's language.
    /// </summary>
    public static async Task<CommandResult> RunAsync(
        int id, CommandShell shell, string text, TimeSpan timeout, Func<bool, string, Task> output, Lang lang, CancellationToken ct)
    {
        var command = Normalize(text);
        if (command.Length == 0)
            return new CommandResult(id, CommandOutcome.Refused, -1, TimeSpan.Zero, false, L.T(lang, "core.command.empty"));
        if (timeout <= TimeSpan.Zero || timeout > MaxTimeout) timeout = MaxTimeout;

        var clock = Stopwatch.StartNew();
        using var process = new Process { StartInfo = StartInfo(shell, command) };
        try
        {
            process.Start();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return new CommandResult(id, CommandOutcome.FailedToStart, -1, clock.Elapsed, false,
                L.T(lang, "core.command.failed_to_start", ("error", e.Message)));
        }
        process.StandardInput.Close();

        var budget = MaxOutput;
        var truncated = false;
        var gate = new SemaphoreSlim(1, 1);
        async Task PumpAsync(StreamReader reader, bool error)
        {
            var buffer = new char[4096];
            int read;
            while ((read = await reader.ReadAsync(buffer, CancellationToken.None).ConfigureAwait(false)) > 0)
            {
                // Both streams share one budget, and one piece is passed on at a time.
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    var take = Math.Min(read, budget);
                    if (take < read) truncated = true;
                    budget -= take;
                    if (take > 0) await output(error, new string(buffer, 0, take)).ConfigureAwait(false);
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException) { budget = 0; }
                finally { gate.Release(); }
            }
        }
        var pumps = Task.WhenAll(PumpAsync(process.StandardOutput, false), PumpAsync(process.StandardError, true));

        var outcome = CommandOutcome.Completed;
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            limit.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                outcome = ct.IsCancellationRequested ? CommandOutcome.Cancelled : CommandOutcome.TimedOut;
                try { process.Kill(entireProcessTree: true); }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        await pumps.ConfigureAwait(false);
        var message = outcome switch
        {
            CommandOutcome.TimedOut => L.T(lang, "core.command.timed_out", ("seconds", (int)timeout.TotalSeconds)),
            CommandOutcome.Cancelled => L.T(lang, "core.command.cancelled"),
            _ => string.Empty,
        };
        return new CommandResult(id, outcome, process.ExitCode, clock.Elapsed, truncated, message);
    }

    /// <summary>
    /// Cmd runs the text after switching its code page to UTF-8; PowerShell takes it encoded, so
    /// quotes in the text need no escaping.
    /// </summary>
    private static ProcessStartInfo StartInfo(CommandShell shell, string command)
    {
        var info = new ProcessStartInfo
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        if (shell == CommandShell.PowerShell)
        {
            var script = "[Console]::OutputEncoding=[Text.Encoding]::UTF8\n" + command;
            info.FileName = "powershell.exe";
            info.Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand "
                             + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        }
        else
        {
            info.FileName = "cmd.exe";
            info.Arguments = "/d /s /c \"chcp 65001>nul & " + command.Replace("\n", " & ") + "\"";
        }
        return info;
    }
}
