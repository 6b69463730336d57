using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalsaVik.Core;

/// <summary>One host as the console's list needs it: who it is, where it is
/// placed, who is logged in, how long it has been idle, and what it runs.</summary>
public sealed record HostCard
{
    public string SessionId { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Online { get; init; }

    /// <summary>The host's four-level placement in the organisation.</summary>
    public HostOrg Org { get; init; } = new("", "", "", "");

    /// <summary>Who is logged in.</summary>
    public string User { get; init; } = "";

    /// <summary>Last input as the host reported it, resolved <em>now</em> with
    /// <see cref="ActivityUtc"/>. <c>-1</c> when the platform has no idle clock.</summary>
    public long IdleSeconds { get; init; } = -1;
    /// <summary>
    /// The time IdleSeconds was read. IdleNow adds the seconds since then: 120 reported 30 s ago
    /// gives 150. A stamp in the future adds nothing, so the reading never shrinks.
    /// </summary>
    public DateTimeOffset? ActivityUtc { get; init; }

    /// <summary>Who last worked on this host, and when.</summary>
    public string LastTechnician { get; init; } = "";
    public DateTimeOffset? LastSessionUtc { get; init; }

    /// <summary>OS and agent version.</summary>
    public string Os { get; init; } = "";
    public string Version { get; init; } = "";

    /// <summary>What the customer has consented to — shown, never decided here.</summary>
    public bool PreviewEnabled { get; init; }
    public bool ActivityShared { get; init; }

    /// <summary>How long the host has been idle <em>now</em>: the reported
    /// reading plus the time elapsed since it was reported. <c>null</c> when the
    /// host is offline or the platform reports nothing.</summary>
    public long? IdleNow(DateTimeOffset now) =>
        Online && IdleSeconds >= 0 && ActivityUtc is { } at
            ? IdleSeconds + (long)Math.Max(0, (now - at).TotalSeconds)
            : null;
}

/// <summary>One host's full profile: the list's card plus the last inventory
/// and the last reported metrics.</summary>
public sealed record HostProfile
{
    public HostCard Card { get; init; } = new();

    /// <summary>The last full inventory; <c>null</c> before the first one.
    /// Dated so the console can show how old it is.</summary>
    public HostInventory? Inventory { get; init; }
    public DateTimeOffset? InventoryUtc { get; init; }

    /// <summary>The last reported numbers.</summary>
    public HostMetrics? Metrics { get; init; }
    public DateTimeOffset? MetricsUtc { get; init; }

    /// <summary>Best-effort public address of the host. Empty when it is not known.</summary>
    public string PublicAddress { get; init; } = "";

    /// <summary>When the host was last seen.</summary>
    public DateTimeOffset? LastSeenUtc { get; init; }
}

/// <summary>Shared JSON options and helpers for the host records.</summary>
public static class HostJson
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase. Null
    /// members such as Inventory or Metrics are left out of the output.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Blank input gives null without parsing, and so does the literal null. Malformed JSON also
    /// returns null instead of throwing.
    /// </summary>
    public static T? Deserialize<T>(string json) where T : class
        => string.IsNullOrWhiteSpace(json) ? null
           : Try<T?>(() => JsonSerializer.Deserialize<T>(json, Options));

    private static T? Try<T>(Func<T?> read)
    {
        // Only JsonException is swallowed. Other failures, such as an unsupported type, still
        // propagate to the caller.
        try { return read(); }
        catch (JsonException) { return default; }
    }
}
