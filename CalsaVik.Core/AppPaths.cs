namespace CalsaVik.Core;

/// <summary>Canonical roots for the app's files. Folder names are fixed
/// (never localized).</summary>
public static class AppPaths
{
    /// <summary>
    /// Per-user roaming data root. The folder name matches MachineFolder.
    /// </summary>
    public static string UserFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalsaVik");

    /// <summary>
    /// Shared by all users of the machine, unlike the per-user UserFolder.
    /// </summary>
    public static string MachineFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalsaVik");
}
