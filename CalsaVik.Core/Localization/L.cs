using System.Text;

namespace CalsaVik.Core.Localization;

/// <summary>
/// Looks up UI texts by key. A key missing in a language falls back to English, then to the key
/// itself; "{name}" placeholders are replaced by the values passed with the same name.
/// </summary>
public static class L
{
    /// <summary>The text of a key in the current language.</summary>
    public static string T(string key, params (string Name, object? Value)[] args)
        => T(CurrentLang.Value, key, args);

    /// <summary>The text of a key in the given language.</summary>
    public static string T(Lang lang, string key, params (string Name, object? Value)[] args)
    {
        var text = TextTable.Find(lang, key) ?? TextTable.Find(Lang.En, key);
        return text is null ? key : Fill(text, lang, args);
    }

    /// <summary>
    /// The plural form of a key ("key.one", "key.few", "key.many", "key.other") that the current
    /// language uses for count; the count is the placeholder "{count}".
    /// </summary>
    public static string Plural(string key, long count)
    {
        var lang = CurrentLang.Value;
        var text = TextTable.Find(lang, key + "." + Form(lang, count));
        if (text is null)
        {
            lang = Lang.En;
            text = TextTable.Find(lang, key + "." + Form(lang, count));
        }
        return text is null ? key : Fill(text, lang, [("count", count)]);
    }

    /// <summary>The plural form for an integer count: CLDR integer rules, kept to what the languages need.</summary>
    internal static string Form(Lang lang, long count)
    {
        var n = count == long.MinValue ? long.MaxValue : Math.Abs(count);
        switch (lang)
        {
            case Lang.Fr:
                return n <= 1 ? "one" : "other";
            case Lang.Ru:
                long units = n % 10, tens = n % 100;
                return units == 1 && tens != 11 ? "one"
                    : units is >= 2 and <= 4 && tens is < 12 or > 14 ? "few"
                    : "many";
            default:
                return n == 1 ? "one" : "other";
        }
    }

    private static string Fill(string text, Lang lang, (string Name, object? Value)[] args)
    {
        if (args.Length == 0 || !text.Contains('{')) return text;
        var culture = Langs.Culture(lang);
        var result = new StringBuilder(text.Length + 16);
        var pos = 0;
        while (pos < text.Length)
        {
            var open = text.IndexOf('{', pos);
            var close = open < 0 ? -1 : text.IndexOf('}', open + 1);
            if (close < 0) break;
            open = text.LastIndexOf('{', close);
            result.Append(text, pos, open - pos);
            var name = text.AsSpan(open + 1, close - open - 1);
            var found = -1;
            for (var i = 0; i < args.Length && found < 0; i++)
                if (name.SequenceEqual(args[i].Name)) found = i;
            // An unknown name stays as written, braces included.
            if (found < 0) result.Append(text, open, close - open + 1);
            else result.Append(args[found].Value is IFormattable f ? f.ToString(null, culture) : args[found].Value?.ToString());
            pos = close + 1;
        }
        return result.Append(text, pos, text.Length - pos).ToString();
    }
}
