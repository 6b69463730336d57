using System.Globalization;

namespace CalsaVik.Core.Localization;

/// <summary>The language the UI uses now.</summary>
public static class CurrentLang
{
    private const int Unset = -1;
    private static int _value = Unset;

    /// <summary>
    /// Starts as the saved choice if any, else the automatic language; set by
    /// ClientLanguage.Save or directly.
    /// </summary>
    public static Lang Value
    {
        get
        {
            var value = Volatile.Read(ref _value);
            if (value != Unset) return (Lang)value;
            var initial = (int)(ClientLanguage.SavedChoice() ?? Automatic());
            value = Interlocked.CompareExchange(ref _value, initial, Unset);
            return (Lang)(value == Unset ? initial : value);
        }
        set => Volatile.Write(ref _value, (int)value);
    }

    /// <summary>What a viewer announces to the host: the current language.</summary>
    public static Lang? Announced => Value;

    /// <summary>
    /// The language of the OS UI culture: an empty (invariant) culture gives Italian, the
    /// product's default, and an unknown one gives English.
    /// </summary>
    internal static Lang Automatic()
    {
        var name = CultureInfo.CurrentUICulture.Name;
        return name.Length == 0 ? Lang.It
            : Langs.TryParse(name, out var lang) ? lang
            : Lang.En;
    }
}
