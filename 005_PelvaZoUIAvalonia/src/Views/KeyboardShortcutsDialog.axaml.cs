/*
 * Shows a fixed list of keyboard shortcuts in a window. The constructor loads the layout and fills
 * ShortcutGrid with hard-coded action and key pairs, and a button closes the window.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelvaZo.UI.Avalonia.Views;

public partial class KeyboardShortcutsDialog : Window
{
    public KeyboardShortcutsDialog()
    {
        InitializeComponent();
        // This has to run after InitializeComponent, because ShortcutGrid is only assigned once
        // the XAML layout has loaded.
        LoadShortcuts();
    }

    private void LoadShortcuts()
    {
        var shortcuts = new List<ShortcutEntry>
        {
            new("Play/Pause", "Ctrl+Space"),
            new("Next Track", "Shift+F"),
            new("Previous Track", "Shift+B"),
            new("Toggle Mute", "Ctrl+M"),
            new("Skip Forward 10s", "Shift+Right"),
            new("Skip Back 10s", "Shift+Left"),
            new("Volume Up", "Shift+Up"),
            new("Volume Down", "Shift+Down"),
            new("Search", "Ctrl+F"),
            new("Settings", "Ctrl+,"),
            new("Help", "F1"),
            new("New Playlist", "Ctrl+N"),
            new("Generate Playlist", "Ctrl+G"),
        };
        ShortcutGrid.ItemsSource = shortcuts;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Each entry pairs a display label with its key combination text.
    /// </summary>
    public record ShortcutEntry(string Action, string Shortcut);
}
