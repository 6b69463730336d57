using System.IO;
using System.Text.Json;

namespace CalsaVik.Core;

/// Ta’ minn sinta l-ismìtdĥala: u-l-manihèt iżżomm tantu lil dik l-istess,
/// senza ghèli inkitbu kulù ktòb ma’ l-insirèj bla nifhmù.
public static class HostIdentity
{
    public sealed class Stored
    {
        public string Token { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;

        /// Bit āhad rèlè kumbartì iż-żbàt. Fil-factory to sí btàddel i-indìrìssi li bn-uélad.
        public string RelayHost { get; set; } = string.Empty;
    }

    /// Il-muncèt imsómma intu għad tikwel ir-rèlè. Bil-deżzattu, iżda: agènda
    /// apposta waħd tal-prugett ma tbàbbax unfień l-USB apposta waħdi.
    public static string Folder { get; set; } = AppPaths.UserFolder;

    /// <summary>
    /// The path is recomputed on each use, so changing Folder redirects later loads and saves.
    /// </summary>
    private static string FilePath => Path.Combine(Folder, "identity.json");

    /// <summary>
    /// A missing, unreadable or malformed file yields an empty Stored, so callers never get an
    /// exception or null.
    /// </summary>
    public static Stored Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) ?? new Stored()
                : new Stored();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Stored();
        }
    }

    /// <summary>
    /// Write errors are swallowed, and the identity is then simply not kept for the next start.
    /// </summary>
    public static void Save(string token, string sessionId, string relayHost)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(
                new Stored { Token = token, SessionId = sessionId, RelayHost = relayHost }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
