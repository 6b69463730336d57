using CalsaVik.Core;
using CalsaVik.Core.Localization;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace CalsaVik.Host;

/// <summary>
///     The installed copy under Program Files: putting it there (the elevated
///     --install run), its version, and the system's update task that keeps it current.
/// </summary>
internal static class Installation
{
    private const string TaskName = "CalsaVik Update";
    private const string ExeName = "CalsaVik.Host.exe";

    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CalsaVik");

    /// <summary>True when this process runs from the installed folder.</summary>
    public static bool IsInstalledCopy => string.Equals(
        Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\'), Path.GetFullPath(Folder).TrimEnd('\\'),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>The file version of the installed program; null when none is installed.</summary>
    public static Version? InstalledVersion
    {
        get
        {
            string exe = Path.Combine(Folder, ExeName);
            if (!File.Exists(exe))
                return null;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
            return AppUpdate.Normalize(new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart));
        }
    }

    /// <summary>Starts the system's update task now; false when it could not be started.</summary>
    public static bool RunUpdateTask()
    {
        try { return Run("schtasks.exe", "/Run", "/TN", TaskName) == 0; }
        catch (Win32Exception) { return false; }
    }

    /// <summary>
    ///     Installs at a viewer's request: this copy starts itself elevated with
    ///     --install and waits. The answer is in the viewer's language.
    /// </summary>
    public static async Task<(bool Ok, string Message)> InstallAsync(Lang lang)
    {
        InstallOutcome outcome = await Task.Run(Elevate).ConfigureAwait(false);
        return (outcome.Ok, outcome.Message(lang));
    }

    private static InstallOutcome Elevate()
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--install")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process is null)
                return new InstallOutcome(false, InstallProblem.NotStarted);
            process.WaitForExit();
            return process.ExitCode == 0
                ? new InstallOutcome(true)
                : new InstallOutcome(false, InstallProblem.ExitCode, ExitCode: process.ExitCode);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new InstallOutcome(false, InstallProblem.Cancelled); // the person declined the elevation
        }
        catch (Win32Exception ex)
        {
            return new InstallOutcome(false, InstallProblem.Failed, ex.Message);
        }
    }

    /// <summary>
    ///     The elevated run: copies the program folder under Program Files,
    ///     registers the service and the daily update task, and starts the
    ///     service. Returns 0, or the code of the step that failed.
    /// </summary>
    public static int Install()
    {
        string exe = Path.Combine(Folder, ExeName);
        using ServiceController service = new(HostService.Name);
        try
        {
            /* A reinstall replaces files the running service and its agent hold. */
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
        catch (InvalidOperationException) { } // not installed yet
        catch (System.ServiceProcess.TimeoutException) { return 1; }

        if (!IsInstalledCopy)
        {
            try
            {
                string source = AppContext.BaseDirectory;
                foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    string target = string.Equals(file, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)
                        ? exe // a downloaded copy may have been renamed
                        : Path.Combine(Folder, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, overwrite: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return 1;
            }
        }

        string[] settings = ["binPath=", $"\"{exe}\" --service", "start=", "auto"];
        int code = Run("sc.exe", ["create", HostService.Name, .. settings]);
        if (code == 1073) // already registered
            code = Run("sc.exe", ["config", HostService.Name, .. settings]);
        if (code != 0)
            return code;
        code = Run("schtasks.exe", "/Create", "/TN", TaskName, "/TR", $"\"{exe}\" --update",
            "/SC", "DAILY", "/RU", "SYSTEM", "/F");
        if (code != 0)
            return code;
        try
        {
            service.Refresh();
            service.Start();
        }
        catch (InvalidOperationException) { return 1; }
        return 0;
    }

    /// <summary>
    ///     The update task's run: the installed copy fetches and puts in place
    ///     a newer release of itself. 0 when current or updated.
    /// </summary>
    public static int Update()
    {
        if (!AppUpdate.Enabled)
            return 0;
        string exe = Environment.ProcessPath!;
        RelayEndpoint endpoint = RelayConfig.Load();
        try
        {
            SelfUpdate.CleanupOldCopies(exe);
            using CancellationTokenSource cts = new(TimeSpan.FromMinutes(40));
            UpdateOffer? offer = UpdateClient.CheckAsync(endpoint, AppUpdate.Product("host"), cts.Token).GetAwaiter().GetResult();
            if (offer is not null)
                SelfUpdate.ApplyAsync(endpoint, offer, exe, cts.Token).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception)
        {
            return 1; // the next daily run tries again
        }
    }

    private static int Run(string file, params string[] arguments)
    {
        ProcessStartInfo info = new(file) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in arguments)
            info.ArgumentList.Add(argument);
        using Process process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
