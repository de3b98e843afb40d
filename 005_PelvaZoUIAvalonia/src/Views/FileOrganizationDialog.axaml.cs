/*
 * Code-behind for a dialog that asks its view model to load once the window appears, lets the user
 * pick one folder as the view model's base path, and closes on request.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class FileOrganizationDialog : Window
{
    public FileOrganizationDialog()
    {
        InitializeComponent();

        // Loading waits for Loaded instead of running in the constructor, so a DataContext
        // assigned after construction is picked up.
        Loaded += async (_, _) =>
        {
            if (DataContext is FileOrganizationViewModel vm)
            {
                await vm.LoadAsync();
            }
        };
    }

    private async void BrowseFolder_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = GetTopLevel(this);
        if (topLevel is null) return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Base Folder",
            AllowMultiple = false
        });

        if (folders.Count > 0)
        {
            // Folders without a local file-system path yield null and leave the base path
            // unchanged.
            var path = folders[0].TryGetLocalPath();
            if (path is not null && DataContext is FileOrganizationViewModel vm)
            {
                vm.BaseFolderPath = path;
            }
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
