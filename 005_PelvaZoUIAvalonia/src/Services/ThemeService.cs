/*
 * Switches the application's theme resources. Each ApplyTheme call removes the dictionary added
 * last time and merges the chosen theme's dictionary from the app's assets. It then sets the light
 * or dark variant, records the key and raises ThemeChanged. Blank or unknown names fall back to
 * dark.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using PelvaZo.Presentation.Services;

namespace PelvaZo.UI.Avalonia.Services;

/// <summary>
/// Avalonia theme service. Supports system dark/light and multiple custom themes.
/// </summary>
public sealed class ThemeService : IThemeService
{
    private const string ThemePathPrefix = "avares://PelvaZo.UI.Avalonia/Assets/Themes/";

    /// <summary>
    /// Keys are lowercase because ApplyTheme lowercases its input before the lookup. IsLight
    /// decides the requested theme variant.
    /// </summary>
    private static readonly Dictionary<string, (string Path, bool IsLight, string Label)> Themes = new()
    {
        ["dark"] = ("DarkTheme.axaml", false, "Dark"),
        ["light"] = ("LightTheme.axaml", true, "Light"),
        ["retro90sturtles"] = ("Retro90sTurtlesTheme.axaml", false, "Retro 90's Turtles"),
        ["neoncyberpunk"] = ("NeonCyberpunkTheme.axaml", false, "Neon Cyberpunk"),
        ["vaporwave"] = ("VaporwaveTheme.axaml", false, "Vaporwave"),
        ["highcontrast"] = ("HighContrastTheme.axaml", false, "High Contrast"),
        ["glassmorphism"] = ("GlassmorphismTheme.axaml", true, "Minimal Glassmorphism"),
        ["vinyllounge"] = ("VinylLoungeTheme.axaml", false, "Vinyl Lounge"),
    };

    /// <summary>
    /// Null before the first ApplyTheme call, so that call removes nothing. Only the dictionary
    /// this service added is ever removed.
    /// </summary>
    private ResourceInclude? _currentThemeDictionary;

    /// <inheritdoc />
    public string CurrentTheme { get; private set; } = "dark";

    /// <inheritdoc />
    public event EventHandler<string>? ThemeChanged;

    /// <inheritdoc />
    public IReadOnlyList<ThemeInfo> AvailableThemes { get; } = Themes
        .Select(kv => new ThemeInfo(kv.Key, kv.Value.Label, kv.Value.IsLight))
        .ToList()
        .AsReadOnly();

    /// <inheritdoc />
    public void ApplyTheme(string themeName)
    {
        // For example, "Vaporwave" becomes "vaporwave" and matches, while "Sepia" misses the
        // lookup and ends up as "dark".
        var key = string.IsNullOrWhiteSpace(themeName) ? "dark" : themeName.ToLowerInvariant();

        if (!Themes.TryGetValue(key, out var theme))
        {
            key = "dark";
            theme = Themes[key];
        }

        // Assumes an application instance exists; the ! only silences the nullability warning.
        var app = global::Avalonia.Application.Current!;

        // Remove previous theme dictionary
        if (_currentThemeDictionary is not null)
        {
            app.Resources.MergedDictionaries.Remove(_currentThemeDictionary);
        }

        // Add new theme
        var uri = new Uri(ThemePathPrefix + theme.Path);
        var dict = new ResourceInclude(uri) { Source = uri };
        app.Resources.MergedDictionaries.Add(dict);
        _currentThemeDictionary = dict;

        // Set the application variant based on theme
        app.RequestedThemeVariant = theme.IsLight ? ThemeVariant.Light : ThemeVariant.Dark;

        // Stores the normalised key, not the name the caller passed in.
        CurrentTheme = key;
        ThemeChanged?.Invoke(this, key);
    }
}
