namespace CalsaVik.Core.Localization;

/// <summary>
/// The language chosen for this installation, kept as a two-letter code in "language.txt"
/// under the user folder; no file means the automatic language.
/// </summary>
public static class ClientLanguage
{
    private static string FilePath => Path.Combine(AppPaths.UserFolder, "language.txt");

    /// <summary>The saved choice, or null for automatic (also when the file is missing or unreadable).</summary>
    public static Lang? SavedChoice()
    {
        try
        {
            var path = FilePath;
            return File.Exists(path) && Langs.TryParse(File.ReadAllText(path), out var lang) ? lang : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stores the choice (null deletes it, meaning automatic) and applies it at once. A choice
    /// that cannot be written still applies until the app closes.
    /// </summary>
    public static void Save(Lang? choice)
    {
        try
        {
            if (choice is { } lang)
            {
                Directory.CreateDirectory(AppPaths.UserFolder);
                File.WriteAllText(FilePath, Langs.Code(lang));
            }
            else
            {
                File.Delete(FilePath);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        CurrentLang.Value = choice ?? CurrentLang.Automatic();
    }
}
