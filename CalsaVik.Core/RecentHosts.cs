using System.Text.Json;

namespace CalsaVik.Core;

/// <summary>
/// The relay each session id was last reached through, kept per user so a viewer can still find a
/// host when the directory is unreachable.
/// </summary>
public static class RecentHosts
{
    private const int MaxEntries = 50;
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppPaths.UserFolder, "recent-hosts.json");

    /// <summary>The relay host last recorded for the session; empty when none is known.</summary>
    public static string RelayOf(string sessionId)
    {
        lock (Gate) return Load().TryGetValue(sessionId, out var relay) ? relay : string.Empty;
    }

    /// <summary>Records the relay a session was reached through; the oldest entries go past the limit.</summary>
    public static void Remember(string sessionId, string relayHost)
    {
        lock (Gate)
        {
            try
            {
                var entries = Load();
                entries.Remove(sessionId);
                entries[sessionId] = relayHost;
                var kept = entries.Skip(Math.Max(0, entries.Count - MaxEntries)).ToDictionary();
                Directory.CreateDirectory(AppPaths.UserFolder);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(kept));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
}
