/*
 * Serves localized strings from one shared instance that reads the embedded resource set in a
 * selected culture. The indexer returns the key itself when no resource exists. SetLanguage swaps
 * the culture, then raises PropertyChanged for "Item[]" so bindings through the indexer re-read
 * every string.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace RadialMenuApp.Localization;

public sealed class Strings : INotifyPropertyChanged
{
    private static readonly ResourceManager Manager = new("RadialMenuApp.Localization.Strings", typeof(Strings).Assembly);

    public static Strings Current { get; } = new();
    public const string Russian = "ru";
    public const string English = "en";
    public const string SystemLanguage = "system";

    /// <summary>
    /// SystemLanguage is not a supported code, so the startup culture comes from the installed UI
    /// culture.
    /// </summary>
    private CultureInfo _culture = CultureInfo.GetCultureInfo(ResolveLanguage(SystemLanguage, CultureInfo.InstalledUICulture));

    private Strings()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public static string ActiveLanguage => Current._culture.Name;

    public static bool IsSupported(string? language) => language is Russian or English or "de" or "es" or "pt-BR" or "fr";

    internal static string ResolveLanguage(string? language, CultureInfo systemCulture)
    {
        if (IsSupported(language)) return language!;
        // Only the two-letter language is compared, so a pt-PT system maps to pt-BR and any
        // unlisted language maps to English.
        return systemCulture.TwoLetterISOLanguageName switch
        {
            Russian => Russian,
            "de" => "de",
            "es" => "es",
            "pt" => "pt-BR",
            "fr" => "fr",
            _ => English
        };
    }

    public string this[string key] => Manager.GetString(key, _culture) ?? key;

    public static string Get(string key) => Current[key];

    /// <summary>
    /// The template comes from the selected culture, but the arguments are formatted with the
    /// thread's current culture.
    /// </summary>
    public static string Format(string key, params object[] arguments)
        => string.Format(CultureInfo.CurrentCulture, Current[key], arguments);

    public static void SetLanguage(string language)
    {
        var culture = CultureInfo.GetCultureInfo(ResolveLanguage(language, CultureInfo.InstalledUICulture));
        // An identical resolved culture means no change and no notification.
        if (Current._culture.Name == culture.Name) return;
        Current._culture = culture;
        CultureInfo.CurrentUICulture = culture;
        Current.PropertyChanged?.Invoke(Current, new PropertyChangedEventArgs("Item[]"));
    }
}
