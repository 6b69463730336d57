/*
 * Checks the embedded translation files against the keys the sources actually use, and checks
 * Russian plural selection. UsedKeys scans every .cs file under the root folder with a regex and
 * collects keys passed to L.T or L.Plural. The first test then compares that set with the file of
 * each language, expanding each plural key into that language's form suffixes. Reading the raw
 * resource matters because a lookup would fall back to English.
 */
using System.Text.RegularExpressions;
using CalsaVik.Core.Localization;

namespace CalsaVik.Tests;

public class LocalizationTests
{
    /// <summary>
    /// Climbs four folders from the test output directory to reach the folder whose subfolders are
    /// scanned for sources.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>Every key the code passes to L.T or L.Plural, read from the sources of all four parts.</summary>
    private static IEnumerable<(string Key, bool Plural)> UsedKeys() =>
        Directory.EnumerateDirectories(Root).Where(folder => Path.GetFileName(folder) is not ("out" or "tests" or ".git"))
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*.cs", SearchOption.AllDirectories))
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(path => Regex.Matches(File.ReadAllText(path), @"L\.(T|Plural)\((?:[^""()]*?,\s*)?""([a-z0-9_.]+)""")
                .Select(match => (match.Groups[2].Value, match.Groups[1].Value == "Plural")))
            .Distinct();

    [Fact]
    public void EveryUsedKeyIsInEveryShippedLanguage()
    {
        var keys = UsedKeys().ToList();
        // The floor keeps a scan that found nothing, for example from a wrong Root, from passing
        // the test with no keys checked.
        Assert.True(keys.Count > 100);
        foreach (var lang in Langs.All)
        {
            // Read the shipped file itself: L.T would hide a missing key behind the English text.
            using var reader = new StreamReader(typeof(L).Assembly.GetManifestResourceStream($"lang.{Langs.Code(lang)}.txt")!);
            // Lines starting with # and lines without = are skipped; the key is the trimmed text
            // before the first =, so an = inside a value does not change it.
            var shipped = reader.ReadToEnd().Split('\n').Where(line => !line.TrimStart().StartsWith('#') && line.Contains('='))
                .Select(line => line[..line.IndexOf('=')].Trim()).ToHashSet();
            // A plural key k must ship as k.one, k.few and k.many in Russian, and as k.one and
            // k.other in every other language.
            string[] forms = lang == Lang.Ru ? ["one", "few", "many"] : ["one", "other"];
            var missing = keys.SelectMany(k => k.Plural ? forms.Select(form => k.Key + "." + form) : [k.Key])
                .Where(key => !shipped.Contains(key)).ToList();
            Assert.True(missing.Count == 0, $"{lang}: {string.Join(", ", missing)}");
        }
    }

    [Fact]
    public void RussianPluralPicksOneFewMany()
    {
        // The current language is global, so it is saved here and restored in finally so other
        // tests are unaffected.
        var saved = CurrentLang.Value;
        CurrentLang.Value = Lang.Ru;
        try
        {
            // The counts 1, 3 and 5 each land on a different Russian form: one, few and many.
            Assert.Equal(
                ["Повтор через 1 секунду.", "Повтор через 3 секунды.", "Повтор через 5 секунд."],
                new[] { 1, 3, 5 }.Select(n => L.Plural("core.agent.retry", n)));
        }
        finally
        {
            CurrentLang.Value = saved;
        }
    }
}
