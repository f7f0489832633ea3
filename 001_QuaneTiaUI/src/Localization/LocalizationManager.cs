using System.ComponentModel;
using System.Windows.Data;

namespace QuaneTia.UI.Localization;

/// <summary>
/// The current interface language and its texts. XAML binds to the indexer
/// (<c>{Binding [Key], Source={x:Static loc:LocalizationManager.Instance}}</c>) and code reads
/// <c>LocalizationManager.Instance["Key"]</c>; switching <see cref="Language"/> notifies both the
/// language and the indexer, so every bound text follows the switch.
/// </summary>
public sealed class LocalizationManager : INotifyPropertyChanged
{
    /// <summary>The single instance the whole interface shares.</summary>
    public static LocalizationManager Instance { get; } = new();

    private AppLanguage _language;

    private LocalizationManager()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The text of <paramref name="key"/> in the current language (the key itself when unknown).</summary>
    public string this[string key] => Strings.Get(key, Language);

    /// <summary>The current language; setting a new one raises PropertyChanged for it and for the indexer.</summary>
    public AppLanguage Language
    {
        get => _language;
        set
        {
            if (_language == value) return;
            _language = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            // "Item[]" is the name WPF bindings listen to for a change of every indexer value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
        }
    }

    /// <summary>The text of <paramref name="key"/> with its {0}, {1}... placeholders filled from <paramref name="args"/>.</summary>
    public string Format(string key, params object?[] args) => string.Format(this[key], args);
}
