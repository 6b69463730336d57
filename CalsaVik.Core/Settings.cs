namespace CalsaVik.Core;

/// <summary>
/// Variabili <c>CALSAVIK_*</c> con cui host e visualizzatore si configurano: si leggono solo
/// dall'ambiente del processo.
/// </summary>
public static class Settings
{
    /// <summary>Prefisso obbligatorio di ogni impostazione di CalsaVik.</summary>
    public const string Prefix = "CALSAVIK_";

    /// <summary>
    /// Legge la variabile d'ambiente <paramref name="name"/>: <c>null</c> se manca o è vuota, altrimenti
    /// il valore senza spazi ai bordi. Si legge sempre di nuovo e non si conserva il valore letto.
    /// </summary>
    public static string? Read(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // A value made only of whitespace counts as missing, the same as a variable that is not
        // set.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
