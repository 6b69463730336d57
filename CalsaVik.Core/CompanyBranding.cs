using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalsaVik.Core;

/// <summary>
/// An operator's company look for the host's window: its name, three colours as #RRGGBB and an
/// optional logo (base64 PNG or JPEG). Served by the relay as JSON (BrandingResult).
/// </summary>
public sealed record CompanyBranding(string Company, string Primary, string Accent, string Background, string? Logo = null)
{
    /// <summary>The product's own colours, used where no branding applies.</summary>
    public static readonly CompanyBranding Default = new(string.Empty, "#2D2E83", "#E71D73", "#FFFFFF");

    private static readonly Regex Colour = new("^#[0-9A-Fa-f]{6}$");

    /// <summary>True when every colour is #RRGGBB.</summary>
    public bool IsValid() =>
        Colour.IsMatch(Primary ?? string.Empty) && Colour.IsMatch(Accent ?? string.Empty)
        && Colour.IsMatch(Background ?? string.Empty);

    public string ToJson() => JsonSerializer.Serialize(this, HostJson.Options);

    /// <summary>The branding in the JSON, or null for empty, malformed or invalid JSON.</summary>
    public static CompanyBranding? Parse(string? json) =>
        HostJson.Deserialize<CompanyBranding>(json ?? string.Empty) is { } branding && branding.IsValid() ? branding : null;
}
