/*
 * Read-only dialog listing keyboard and media-key shortcuts in a grid, filled once in the
 * constructor from a fixed array of records.
 */
using System.Windows;

namespace PelvaZo.UI.Views;

public partial class KeyboardShortcutsDialog : Window
{
    public KeyboardShortcutsDialog()
    {
        InitializeComponent();
        // These rows are hard-coded text, so changing a shortcut's binding elsewhere needs the
        // matching row edited here by hand; the media-key rows repeat actions already bound to
        // keyboard keys above.
        ShortcutGrid.ItemsSource = new[]
        {
            new ShortcutEntry("Ctrl + Space",          "Play / Pause"),
            new ShortcutEntry("Shift + F",             "Next Track"),
            new ShortcutEntry("Shift + B",             "Previous Track"),
            new ShortcutEntry("Ctrl + M",              "Toggle Mute"),
            new ShortcutEntry("Shift + →",             "Skip Forward 10 s"),
            new ShortcutEntry("Shift + ←",             "Skip Back 10 s"),
            new ShortcutEntry("Shift + ↑",             "Volume Up"),
            new ShortcutEntry("Shift + ↓",             "Volume Down"),
            new ShortcutEntry("Ctrl + F",              "Focus Search Box"),
            new ShortcutEntry("Ctrl + N",              "New Playlist"),
            new ShortcutEntry("Ctrl + G",              "Generate Dynamic Playlist"),
            new ShortcutEntry("Ctrl + ,",              "Open Settings"),
            new ShortcutEntry("F1",                    "Show Keyboard Shortcuts"),
            new ShortcutEntry("⏯  Media Play/Pause",  "Play / Pause"),
            new ShortcutEntry("⏭  Media Next",        "Next Track"),
            new ShortcutEntry("⏮  Media Previous",    "Previous Track"),
            new ShortcutEntry("🔇 Media Mute",         "Toggle Mute"),
            new ShortcutEntry("🔊 Media Volume Up",   "Volume Up (+5%)"),
            new ShortcutEntry("🔉 Media Volume Down", "Volume Down (−5%)"),
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Positional record whose Shortcut and Action properties supply the two values each grid row
    /// displays.
    /// </summary>
    private record ShortcutEntry(string Shortcut, string Action);
}
