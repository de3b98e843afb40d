using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.Presentation.ViewModels;
using ScanFoldersViewModel = PelvaZo.UI.Avalonia.ViewModels.ScanFoldersViewModel;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// Lists the library folders, adds one through the folder picker and scans it, and removes one
/// after the user confirms.
/// </summary>
public partial class ScanFoldersDialog : Window
{
    private readonly ScanFoldersViewModel _vm;

    public ScanFoldersDialog(ScanFoldersViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Removed again in OnClosed, so the view model holds no handler that points at a closed
        // window.
        _vm.ConfirmRemoveRequested += OnConfirmRemoveRequested;
        // Loading waits until the window has opened, and it runs on every Opened event.
        Opened += async (_, _) => await _vm.LoadAsync();
    }

    private async void OnConfirmRemoveRequested(object? sender, ScanFolderItemViewModel item)
    {
        var confirmed = await new ConfirmationDialog(
            $"Remove '{item.FolderName}' and all its tracks from the library?\n\nThis cannot be undone.",
            "Remove Folder",
            showCancel: true).ShowDialog<bool>(this);
        // A confirmation dialog closed without a result gives false, so the folder stays.
        if (confirmed)
            await _vm.ConfirmRemoveAsync(item);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _vm.ConfirmRemoveRequested -= OnConfirmRemoveRequested;
        base.OnClosed(e);
    }
}
