/*
 * Hosts the device sync window over a DapSyncViewModel. It loads the view model once the window is
 * shown. It routes folder browsing and detected-drive picks into the view model's path and name
 * fields, and disposes the view model after the window has closed. Closing waits on the view
 * model's asynchronous RequestCloseAsync check, and two flags make sure the window only really
 * closes after that check agrees.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelvaZo.UI.ViewModels;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.Views;

public partial class DapSyncDialog : Window
{
    private readonly DapSyncViewModel _vm;
    /// <summary>
    /// _allowClose lets the next Closing pass straight through once RequestCloseAsync has agreed;
    /// _closePending stops a repeated close attempt from starting a second check while one is still
    /// being awaited.
    /// </summary>
    private bool _allowClose;
    private bool _closePending;

    public DapSyncDialog(DapSyncViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _vm.LoadAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        // Cancel synchronously before any await, because Closing reads e.Cancel when the handler
        // first yields, so the window stays open until the view model answers.
        e.Cancel = true;
        if (_closePending)
        {
            return;
        }

        _closePending = true;
        try
        {
            if (await _vm.RequestCloseAsync())
            {
                _allowClose = true;
                // The real close is queued on the dispatcher rather than run inside this handler;
                // it raises Closing again, which returns at once because _allowClose is now set.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }
        finally
        {
            // Cleared whether the check agreed, declined or threw, so a later close attempt can
            // ask again.
            _closePending = false;
        }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        _vm.Dispose();
    }

    private void BrowseNewPath_Click(object sender, RoutedEventArgs e)
    {
        Browse(saved: false);
    }

    private void BrowseSavedPath_Click(object sender, RoutedEventArgs e)
    {
        Browse(saved: true);
    }

    private void Browse(bool saved)
    {
        if (!_vm.CanEdit)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Choose an existing device folder"
        };
        if (dialog.ShowDialog(this) == true)
        {
            // saved chooses the target: true writes the saved device's DraftRootPath, false the
            // path for a new device.
            if (saved)
                _vm.DraftRootPath = dialog.FolderName;
            else
                _vm.NewDevicePath = dialog.FolderName;
        }
    }

    private void DetectedDrive_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_vm.CanEdit)
        {
            return;
        }

        // Only the first newly selected item is used, and only when it is a DetectedDevice; a
        // cleared selection changes nothing.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is DetectedDevice detected)
        {
            _vm.NewDevicePath = detected.RootPath;
            // Pre-fill name only if the user hasn't typed one yet.
            if (string.IsNullOrWhiteSpace(_vm.NewDeviceName))
                _vm.NewDeviceName = detected.Label;
        }
    }
}
