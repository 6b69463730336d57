using System.Reflection;
using System.Runtime.InteropServices;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

public static class AppUpdate
{
    /// <summary>Protocol version.</summary>
    public const byte ProtocolVersion = 1;

    /// <summary>
    /// With no entry assembly or no version, this falls back to 0.0, which normalizes to 0.0.0.0.
    /// </summary>
    public static Version CurrentVersion { get; } = Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new(0, 0));

    public static string VersionText => Format(CurrentVersion);

    /// <summary>Public key in base64 X.509 SubjectPublicKeyInfo (DER), embedded
    /// in the entry assembly as assembly metadata. null = build without key:
    /// there is no update.</summary>
    public static string? PublicKey { get; } = ReadPublicKey();

    /// <summary>Product name for this runtime: the app plus the runtime identifier.</summary>
    public static string Product(string app) => app + "-" + RuntimeInformation.RuntimeIdentifier;

    /// <summary>A packaged run reports no file location for the entry assembly.</summary>
    public static bool IsPackaged => Environment.ProcessPath != null &&
        string.IsNullOrEmpty(Assembly.GetEntryAssembly()?.Location);

    /// <summary>Checks are only on in the packaged release with a key, unless
    /// the CALSAVIK_UPDATES setting is "off".</summary>
    public static bool Enabled =>
        PublicKey is not null && IsPackaged &&
        !string.Equals(Settings.Read("CALSAVIK_UPDATES"), "off", StringComparison.OrdinalIgnoreCase);

    /// <summary>Only "1.2.3.4": .NET reports undefined numeric fields as -1, and
    /// that -1 would spoil the comparison with a published "1.2.3".</summary>
    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    public static string Format(Version version)
    {
        version = Normalize(version);
        return version.Revision > 0 ? version.ToString(4) : version.ToString(3);
    }

    /// <summary>
    /// The metadata key matches case-insensitively, and the first match wins. A blank value counts
    /// as no key, which leaves updates disabled. Surrounding whitespace is trimmed before use.
    /// </summary>
    private static string? ReadPublicKey() => Assembly.GetEntryAssembly()
        ?.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => string.Equals(a.Key, "CalsaVik.UpdateKey", StringComparison.OrdinalIgnoreCase))
        ?.Value is { } key && !string.IsNullOrWhiteSpace(key) ? key.Trim() : null;
}

/// <summary>Anything that prevents applying an update. It always says why.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message)
    { }
}
