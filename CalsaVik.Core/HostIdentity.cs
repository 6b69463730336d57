using System.IO;
using System.Text.Json;

namespace CalsaVik.Core;

/// The identity the relay gave this host, kept in identity.json: its token, session id and relay.
public static class HostIdentity
{
    public sealed class Stored
    {
        public string Token { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;

        /// The relay that accepted the identity, used while the directory cannot be reached.
        public string RelayHost { get; set; } = string.Empty;
    }

    /// The folder that holds identity.json; the user folder unless set.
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
