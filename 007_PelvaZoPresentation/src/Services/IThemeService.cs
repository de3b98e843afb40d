/*
 * Declares the current theme, the themes to choose from, applying one by name, and a change event.
 */
namespace PelvaZo.Presentation.Services
{
    public interface IThemeService
    {
        string CurrentTheme { get; }

        IReadOnlyList<ThemeInfo> AvailableThemes { get; }

        void ApplyTheme(string themeName);

        event EventHandler<string>? ThemeChanged;
    }
}
