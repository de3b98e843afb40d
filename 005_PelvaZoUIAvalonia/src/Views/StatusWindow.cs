using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>The window the user is acting in: the active one, else the main window.</summary>
public static class StatusWindow
{
    public static Window? Current =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow
            : null;
}
