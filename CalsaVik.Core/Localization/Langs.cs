using System.Globalization;

namespace CalsaVik.Core.Localization;

/// <summary>Codes, names and cultures of the selectable languages.</summary>
public static class Langs
{
    private static readonly string[] Codes = ["it", "en", "de", "fr", "es", "pt", "ru"];
    private static readonly string[] Names = ["Italiano", "English", "Deutsch", "Français", "Español", "Português", "Русский"];
    private static readonly CultureInfo?[] Cultures = new CultureInfo?[Codes.Length];

    /// <summary>The seven languages in enum order.</summary>
    public static IReadOnlyList<Lang> All { get; } = Enumerable.Range(0, Codes.Length).Select(i => (Lang)i).ToArray();

    /// <summary>The two-letter lowercase code, e.g. "it".</summary>
    public static string Code(Lang lang) => Codes[Index(lang)];

    /// <summary>The language's name in itself, e.g. "Deutsch".</summary>
    public static string NativeName(Lang lang) => Names[Index(lang)];

    /// <summary>
    /// Reads a code such as "it", "IT", "it-IT" or "en_US"; only the part before '-' or '_'
    /// counts. False for an empty or unknown code.
    /// </summary>
    public static bool TryParse(string? code, out Lang lang)
    {
        lang = default;
        var text = code.AsSpan().Trim();
        var end = text.IndexOfAny('-', '_');
        if (end >= 0) text = text[..end];
        for (var i = 0; i < Codes.Length; i++)
        {
            if (text.Equals(Codes[i], StringComparison.OrdinalIgnoreCase))
            {
                lang = (Lang)i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The culture used to format values in texts; the invariant culture where the runtime has
    /// no culture data.
    /// </summary>
    internal static CultureInfo Culture(Lang lang)
    {
        var i = Index(lang);
        if (Cultures[i] is { } cached) return cached;
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(Codes[i]); }
        catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
        return Cultures[i] = culture;
    }

    private static int Index(Lang lang) => (uint)lang < (uint)Codes.Length
        ? (int)lang
        : throw new ArgumentOutOfRangeException(nameof(lang), lang, null);
}
