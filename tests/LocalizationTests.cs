using System.Text.RegularExpressions;
using CalsaVik.Core.Localization;

namespace CalsaVik.Tests;

public class LocalizationTests
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>Every key the code passes to L.T or L.Plural, read from the sources of all four parts.</summary>
    private static IEnumerable<(string Key, bool Plural)> UsedKeys() =>
        Directory.EnumerateFiles(Root, "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                           && !path.Contains($"{Path.DirectorySeparatorChar}tests{Path.DirectorySeparatorChar}"))
            .SelectMany(path => Regex.Matches(File.ReadAllText(path), @"L\.(T|Plural)\((?:[^""()]*?,\s*)?""([a-z0-9_.]+)""")
                .Select(match => (match.Groups[2].Value, match.Groups[1].Value == "Plural")))
            .Distinct();

    [Fact]
    public void EveryUsedKeyIsInEveryShippedLanguage()
    {
        var keys = UsedKeys().ToList();
        Assert.True(keys.Count > 100);
        foreach (var lang in new[] { Lang.It, Lang.En })
        {
            var missing = keys.Where(k => k.Plural
                    ? L.T(lang, k.Key + ".other") == k.Key + ".other" || L.T(lang, k.Key + ".one") == k.Key + ".one"
                    : L.T(lang, k.Key) == k.Key)
                .Select(k => k.Key).ToList();
            Assert.True(missing.Count == 0, $"{lang}: {string.Join(", ", missing)}");
        }
    }
}
