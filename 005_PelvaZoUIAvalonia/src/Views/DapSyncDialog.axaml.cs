using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelvaZo.Domain.Interfaces;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// The DAP sync screen over <see cref="DapSyncViewModel"/>. A close while a run is active waits
/// until the view model has cancelled it; the view model is disposed once the window is closed.
/// </summary>
public partial class DapSyncDialog : Window
{
    private readonly DapSyncViewModel _viewModel;
    private bool _allowClose;

    public DapSyncDialog(DapSyncViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Opened += async (_, _) => await _viewModel.LoadAsync();
        Closing += OnClosing;
        Closed += (_, _) => _viewModel.Dispose();
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose)
            return;
        // Closing cannot wait, so the first close is put off until the view model agrees.
        e.Cancel = true;
        if (await _viewModel.RequestCloseAsync())
        {
            _allowClose = true;
            Dispatcher.UIThread.Post(Close);
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private async void BrowseNewPath_Click(object? sender, RoutedEventArgs e)
    {
        if (await PickFolderAsync() is { } path)
            _viewModel.NewDevicePath = path;
    }

    private async void BrowseSavedPath_Click(object? sender, RoutedEventArgs e)
    {
        if (await PickFolderAsync() is { } path)
            _viewModel.DraftRootPath = path;
    }

    /// <summary>Null when editing is off or nothing was chosen.</summary>
    private async Task<string?> PickFolderAsync()
    {
        if (!_viewModel.CanEdit)
            return null;
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose an existing device folder",
            AllowMultiple = false
        });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private void DetectedDrive_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_viewModel.CanEdit || e.AddedItems.Count == 0 || e.AddedItems[0] is not DetectedDevice drive)
            return;
        _viewModel.NewDevicePath = drive.RootPath;
        // The drive's label is offered as the name only while none is typed.
        if (string.IsNullOrWhiteSpace(_viewModel.NewDeviceName))
            _viewModel.NewDeviceName = drive.Label;
    }
}
