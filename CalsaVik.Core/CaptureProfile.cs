using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

public sealed record CaptureProfile(string Name, int ScalePercent, int JpegQuality, int Fps)
{
    public static readonly CaptureProfile High = new("Qualità alta", 100, 75, 15);
    public static readonly CaptureProfile Balanced = new("Bilanciata", 100, 55, 12);
    public static readonly CaptureProfile Fast = new("Rete lenta", 70, 40, 8);

    public static readonly CaptureProfile[] All = [High, Balanced, Fast];

    /// <summary>
    /// Records compare by value, so any profile equal to a built-in one gets the localized name;
    /// every other profile shows its Name.
    /// </summary>
    public override string ToString()
    {
        return this switch
        {
            not null when this == High => L.T("core.quality.high"),
            not null when this == Balanced => L.T("core.quality.balanced"),
            not null when this == Fast => L.T("core.quality.slow"),
            _ => Name,
        };
    }
}
