/*
 * Window for a ScanFoldersViewModel that loads the folders once shown. When the view model raises
 * ConfirmRemoveRequested, it asks the user and calls ConfirmRemoveAsync only on Yes.
 */
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Services;
using PelvaZo.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;
using ScanFoldersViewModel = PelvaZo.UI.ViewModels.ScanFoldersViewModel;

namespace PelvaZo.UI.Views;

public partial class ScanFoldersDialog : Window
{
    private readonly ScanFoldersViewModel _vm;

    public ScanFoldersDialog(ScanFoldersViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Unsubscribed in OnClosed, so the view model stops calling back into this window after it
        // closes.
        _vm.ConfirmRemoveRequested += OnConfirmRemoveRequested;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _vm.LoadAsync();
    }

    /// <summary>
    /// Any answer other than Yes, including closing the prompt, leaves the folder in place.
    /// </summary>
    private async void OnConfirmRemoveRequested(object? sender, ScanFolderItemViewModel item)
    {
        var confirm = AppDialog.Show(
            owner: this,
            message: $"Remove '{item.FolderName}' and all its tracks from the library?\n\nThis cannot be undone.",
            title: "Remove Folder",
            buttons: MessageBoxButton.YesNo,
            icon: MessageBoxImage.Warning,
            hideCloseButton: true);
        if (confirm != MessageBoxResult.Yes) return;
        await _vm.ConfirmRemoveAsync(item);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Drops the handler added in the constructor before base close handling.
        _vm.ConfirmRemoveRequested -= OnConfirmRemoveRequested;
        base.OnClosed(e);
    }
}
