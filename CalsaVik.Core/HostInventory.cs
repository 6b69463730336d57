/*
 * Holds a host's inventory, its activity and its organisation labels as records, and bounds their
 * text before it crosses JSON. ToJson and FromJson both pass through Clean, so serialized and
 * parsed inventories carry capped, sanitized strings, a clamped processor count, non-negative
 * memory and at most six network cards.
 */
using System.Text.Json;

namespace CalsaVik.Core;

public sealed record HostInventory
{
    /// <summary>
    /// The limit is checked against json.Length, so it counts 16384 UTF-16 characters, not bytes.
    /// </summary>
    public const int MaxJson = 16 * 1024;
    public const int MaxNetworks = 6;

    public string Machine { get; init; } = "";
    public bool DomainJoined { get; init; }
    public string Description { get; init; } = "";
    public string OsName { get; init; } = "";
    public string OsVersion { get; init; } = "";
    public string OsLanguage { get; init; } = "";
    public DateTimeOffset? OsInstalledUtc { get; init; }
    public string Architecture { get; init; } = "";
    public string Processor { get; init; } = "";
    public int LogicalProcessors { get; init; }
    public long MemoryBytes { get; init; }
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string Serial { get; init; } = "";
    public IReadOnlyList<NetworkCard> Networks { get; init; } = [];
    public string TimeZone { get; init; } = "";
    public string TimeZoneId { get; init; } = "";
    public bool? LocalAdmin { get; init; }
    public bool ActivityShared { get; init; }
    public bool PreviewEnabled { get; init; }

    public string ToJson() => JsonSerializer.Serialize(Clean(), HostJson.Options);

    public static HostInventory? FromJson(string json)
    {
        // Empty, whitespace-only or oversized input returns null before any parsing, and malformed
        // JSON also returns null below.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxJson) return null;
        try { return JsonSerializer.Deserialize<HostInventory>(json, HostJson.Options)?.Clean(); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns a copy in which the booleans, OsInstalledUtc and LocalAdmin pass through unchanged.
    /// For example, LogicalProcessors 5000 becomes 4096 and MemoryBytes -1 becomes 0. A list of
    /// eight cards keeps the first six, and a null list becomes empty.
    /// </summary>
    public HostInventory Clean() => this with
    {
        Machine = Text(Machine, 96), Description = Text(Description, 128), OsName = Text(OsName, 96),
        OsVersion = Text(OsVersion, 64), OsLanguage = Text(OsLanguage, 16), Architecture = Text(Architecture, 16),
        Processor = Text(Processor, 128), LogicalProcessors = Math.Clamp(LogicalProcessors, 0, 4096),
        MemoryBytes = Math.Max(0, MemoryBytes), Manufacturer = Text(Manufacturer, 64),
        Model = Text(Model, 128), Serial = Text(Serial, 64),
        Networks = (Networks ?? []).Take(MaxNetworks).Select(card => new NetworkCard(Text(card?.Name, 64),
            Text(card?.Address, 45), Text(card?.Mac, 32))).ToArray(),
        TimeZone = Text(TimeZone, 96), TimeZoneId = Text(TimeZoneId, 64)
    };

    /// <summary>
    /// Trim runs after the length cap, so a result can be shorter than max.
    /// </summary>
    private static string Text(string? value, int max) => RelayProtocol.Sanitize(value, max).Trim();
}

public sealed record HostActivity(string User, long IdleSeconds);

/// <summary>Admin-settable organisation labels ("HQ floor 2", "Reception").
/// Free text with no allowlist.</summary>
public sealed record HostOrg(string Company = "", string Site = "", string Department = "", string DeviceType = "")
{
    /// <summary>
    /// Applies to each of the four labels separately.
    /// </summary>
    public const int MaxLength = 64;

    public HostOrg Clean() => new(Text(Company), Text(Site), Text(Department), Text(DeviceType));

    /// <summary>
    /// Reads Length directly, so a null label throws. Labels from Clean are non-null because each
    /// one has passed through Trim.
    /// </summary>
    public bool IsEmpty => Company.Length == 0 && Site.Length == 0 && Department.Length == 0 && DeviceType.Length == 0;

    private static string Text(string? value) => RelayProtocol.Sanitize(value, MaxLength).Trim();
}
