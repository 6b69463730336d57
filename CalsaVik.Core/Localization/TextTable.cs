namespace CalsaVik.Core.Localization;

/// <summary>
/// The texts of each language, read once from the embedded "lang.xx.txt" resource on first use.
/// </summary>
internal static class TextTable
{
    private static readonly Lazy<Dictionary<string, string>>[] Tables = Langs.All
        .Select(lang => new Lazy<Dictionary<string, string>>(() => Load(lang)))
        .ToArray();

    /// <summary>The text of a key in one language, or null when that language lacks it.</summary>
    public static string? Find(Lang lang, string key)
        => (uint)lang < (uint)Tables.Length && Tables[(int)lang].Value.TryGetValue(key, out var text) ? text : null;

    private static Dictionary<string, string> Load(Lang lang)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = typeof(TextTable).Assembly.GetManifestResourceStream($"lang.{Langs.Code(lang)}.txt");
        if (stream is null) return table;
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        Parse(reader, table);
        return table;
    }

    /// <summary>
    /// One "key = text" per line; blank lines and lines starting with '#' are skipped, and "\n"
    /// in a text stands for a newline. A repeated key keeps its last text.
    /// </summary>
    internal static void Parse(TextReader reader, Dictionary<string, string> table)
    {
        while (reader.ReadLine() is { } line)
        {
            var trimmed = line.TrimStart();
            if (trimmed.Length == 0 || trimmed[0] == '#') continue;
            var eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;
            var key = trimmed[..eq].Trim();
            if (key.Length == 0) continue;
            table[key] = trimmed[(eq + 1)..].Trim().Replace("\\n", "\n");
        }
    }
}
