/*
 * Code-behind for a settings user control that loads its markup and, when the add-folder handler
 * runs, shows a single-folder picker through its window's storage provider.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class SettingsGeneralTab : UserControl
{
    public SettingsGeneralTab()
    {
        InitializeComponent();
    }

    private async void AddFolder_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var storage = topLevel?.StorageProvider;
        // Returns quietly when the control has no top-level window or no storage provider.
        if (storage == null) return;

        await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Library Folder",
            AllowMultiple = false
        });
    }

    private void RemoveFolder_Click(object? sender, RoutedEventArgs e)
    {
    }
}
