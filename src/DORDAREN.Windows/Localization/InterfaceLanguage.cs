/*
 * Translates on-screen English text into the chosen interface language and tells bound views to
 * refresh when the language changes. The shared InterfaceLanguage instance loads a two-level table
 * from an embedded JSON resource: source text, then language code, then translated text. Select
 * stores the choice and raises change notifications. LocExtension and TranslateExtension build
 * bindings that listen to Revision, so every Select re-runs Translate for a fixed key or for a
 * bound string. When no translation is found, the source text is shown as it is.
 */
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace DORDAREN.Windows.Localization;

public sealed record LanguageChoice(string Code, string Name)
{
    /// <summary>
    /// Returning Name makes list controls show the native language name instead of the record's
    /// default formatting.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class InterfaceLanguage : INotifyPropertyChanged
{
    /// <summary>
    /// These codes are also the allow-list checked by Select. "system" means the language comes
    /// from the operating system's UI culture.
    /// </summary>
    public static IReadOnlyList<LanguageChoice> Choices { get; } =
    [
        new("system", "System Default"), new("en", "English"), new("ru", "Русский"),
        new("fa", "فارسی"), new("tr", "Türkçe"), new("zh-Hans", "简体中文"),
        new("ar", "العربية"), new("fr", "Français"), new("es", "Español"),
        new("pt", "Português"), new("de", "Deutsch")
    ];
    /// <summary>
    /// Both markup extensions and the converter read this one instance, so a Select call on it
    /// refreshes every binding.
    /// </summary>
    public static InterfaceLanguage Current { get; } = new();

    /// <summary>
    /// Maps label variants to the key used in the translation table, so several labels can share
    /// one entry. For example, "Delete" and "Delete server?" both resolve to "Delete Server".
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new()
    {
        ["▤  Servers"] = "Servers", ["≡  Activity & Logs"] = "Logs", ["⚙  Settings"] = "Settings",
        ["▤  Added servers"] = "Added servers", ["◎  Free servers"] = "Free servers",
        ["♛  Premium servers"] = "Premium servers", ["♛  DORDAREN Premium Servers"] = "Premium servers",
        ["＋ Add server"] = "Add Servers", ["Add server"] = "Add Servers", ["⊙ More⌄"] = "More",
        ["SERVER SOURCE"] = "SERVER SOURCES", ["SELECTED SERVER"] = "Selected",
        ["Scan free servers"] = "Scan for free servers", ["Scan"] = "Scan for free servers",
        ["View subscription plans"] = "View plans", ["Manage subscription"] = "Manage Subscription",
        ["Restore / refresh access"] = "Restore Purchases", ["Restore access"] = "Restore Purchases",
        ["Import servers"] = "Import Servers", ["Import to DORDAREN"] = "Import Servers", ["Import"] = "Import Servers",
        ["Paste clipboard"] = "Paste from Clipboard", ["Copy address"] = "Copy Server Address",
        ["Delete server?"] = "Delete Server", ["Delete"] = "Delete Server", ["Contact support"] = "Support",
        ["Activity log"] = "Logs", ["Windows settings"] = "Settings", ["Update all subscriptions"] = "Update All Subscriptions",
        ["Update subscription"] = "Update Subscription", ["Allow insecure HTTP subscriptions"] = "Allow Insecure HTTP",
        ["Subscription user agent"] = "User Agent", ["Subscription options"] = "Subscription Settings",
        ["DNS and routing"] = "DNS", ["TUN DNS preset"] = "Preset", ["Custom TUN DNS address (used with Custom preset)"] = "Custom DNS",
        ["Exclude private networks"] = "Bypass Private Networks", ["Performance • multiplexing"] = "Mux",
        ["Connect to this server"] = "Connect", ["Ping timeout (seconds)"] = "Timeout",
        ["Auto-update subscriptions"] = "Enable Background Refresh", ["Server list"] = "Servers"
    };

    /// <summary>
    /// The outer key is the canonical source text and the inner key is a language code such as
    /// "ru".
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _strings;
    public event PropertyChangedEventHandler PropertyChanged;
    private string _selected = "system";

    public InterfaceLanguage()
    {
        // Because of the null-forgiving operators, a missing resource or null JSON surfaces as an
        // exception during construction, and the first access to Current triggers that
        // construction.
        using var stream = typeof(InterfaceLanguage).Assembly
            .GetManifestResourceStream("DORDAREN.Windows.Localization.Translations.json")!;
        _strings = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    }

    public int Revision { get; private set; }
    /// <summary>
    /// The value is recomputed on each read. With "system" selected and a zh-CN UI culture, the
    /// two-letter name "zh" becomes "zh-Hans", which matches the Choices code.
    /// </summary>
    public string Language => (_selected == "system" ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : _selected) is "zh" ? "zh-Hans" : (_selected == "system" ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : _selected);
    public Avalonia.Media.FlowDirection Direction => Language is "ar" or "fa" ? Avalonia.Media.FlowDirection.RightToLeft : Avalonia.Media.FlowDirection.LeftToRight;

    public void Select(string code)
    {
        // Unknown or null codes fall back to "system" rather than storing an unsupported value.
        _selected = Choices.Any(c => c.Code == code) ? code : "system";
        Revision++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Revision)));
        // "Item" and "Item[]" are the names binding engines listen to for indexer changes, so
        // bindings that use this[...] refresh too.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Direction)));
    }

    public string this[string source] => Translate(source);
    public string Translate(string source)
    {
        // English returns the source text unchanged, so aliases are not applied either.
        if (Language == "en") return source;
        var canonical = Aliases.GetValueOrDefault(source, source);
        if (!_strings.TryGetValue(canonical, out var values))
        {
            // The fallback is a linear case-insensitive scan over all keys, used only when the
            // exact lookup fails.
            var key = _strings.Keys.FirstOrDefault(k => k.Equals(canonical, StringComparison.OrdinalIgnoreCase));
            if (key is null) return source;
            values = _strings[key];
        }
        // A key that exists but lacks the current language also yields the original source text.
        return values.GetValueOrDefault(Language, source);
    }
}

public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } 
    public LocExtension(string key) => Key = key;
    /// <summary>
    /// The bound Revision value itself is ignored. Each change only makes the converter call
    /// Translate(Key) again.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => new Avalonia.Data.Binding("Revision") { Source = InterfaceLanguage.Current, Mode = Avalonia.Data.BindingMode.OneWay, Converter = new Avalonia.Data.Converters.FuncValueConverter<int, string>(_ => InterfaceLanguage.Current.Translate(Key)) };
}

public sealed class TranslateExtension : MarkupExtension
{
    public string Path { get; set; } 
    public TranslateExtension(string path) => Path = path;
    /// <summary>
    /// The first binding resolves Path against the data context, and the second binding exists only
    /// so that a language change forces re-conversion.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => new Avalonia.Data.MultiBinding { Bindings = { new Avalonia.Data.Binding(Path), new Avalonia.Data.Binding("Revision") { Source = InterfaceLanguage.Current } }, Converter = new TranslationConverter() };
}

public sealed class TranslationConverter : IMultiValueConverter
{
    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        => values.Count > 0 && values[0] is string v ? InterfaceLanguage.Current.Translate(v) : "";
}
