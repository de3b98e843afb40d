using System.Windows;
using System.Windows.Media;
using PelvaZo.Presentation.Services;

namespace PelvaZo.UI.Services;

/// <summary>
/// Switches between the dark and light themes by replacing the application's brush resources;
/// controls pick them up through resource lookups.
/// </summary>
public sealed class ThemeService : IThemeService
{
    public string CurrentTheme { get; private set; } = "dark";

    public IReadOnlyList<ThemeInfo> AvailableThemes { get; } =
    [
        new ThemeInfo("dark", "Dark", false),
        new ThemeInfo("light", "Light", true),
    ];

    public event EventHandler<string>? ThemeChanged;

    /// <summary>An unknown or blank name applies the dark theme.</summary>
    public void ApplyTheme(string themeName)
    {
        var theme = AvailableThemes.FirstOrDefault(t => string.Equals(t.Key, themeName, StringComparison.OrdinalIgnoreCase))
            ?? AvailableThemes[0];
        var resources = Application.Current.Resources;
        resources["AppAccentBrush"] = new SolidColorBrush(theme.IsLight ? Colors.RoyalBlue : Colors.DodgerBlue);
        resources["AppProgressBackgroundBrush"] = new SolidColorBrush(theme.IsLight ? Colors.LightGray : Colors.DimGray);
        resources[SystemColors.WindowBrushKey] = new SolidColorBrush(theme.IsLight ? Colors.White : Color.FromRgb(0x20, 0x20, 0x20));
        resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(theme.IsLight ? Colors.Black : Colors.Gainsboro);
        CurrentTheme = theme.Key;
        ThemeChanged?.Invoke(this, theme.Key);
    }
}
