/*
 * Shows a technicals view model in a window, refreshing it once when the window opens and then
 * every two seconds until it closes. Buttons refresh on demand, open the view model's log folder,
 * and close the window.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class TechnicalsDialog : Window
{
    private readonly TechnicalsViewModel? _viewModel;
    private DispatcherTimer? _refreshTimer;

    /// <summary>
    /// Leaves the view model null, so Refresh calls do nothing and no timer starts.
    /// </summary>
    public TechnicalsDialog()
    {
        InitializeComponent();
    }

    public TechnicalsDialog(TechnicalsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        Opened += (_, _) =>
        {
            _viewModel.Refresh();
            // The timer is created on open, so ticks begin only once the window is shown.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _refreshTimer.Tick += (_, _) => _viewModel.Refresh();
            _refreshTimer.Start();
        };

        Closed += (_, _) =>
        {
            // Stopping the timer keeps the view model from being refreshed after the window
            // closes.
            _refreshTimer?.Stop();
        };
    }

    private void RefreshButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _viewModel?.Refresh();
    }

    private void OpenLogsFolder_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Shell execution lets the operating system open the folder path with its default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = _viewModel?.LogFolderPath,
            UseShellExecute = true
        });
    }

    private void CloseButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }
}
