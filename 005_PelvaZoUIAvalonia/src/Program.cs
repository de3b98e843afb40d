/*
 * Builds the App with platform detection, the Inter font and trace logging, then runs its classic
 * desktop lifetime from Main.
 */
using Avalonia;

namespace PelvaZo.UI.Avalonia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
