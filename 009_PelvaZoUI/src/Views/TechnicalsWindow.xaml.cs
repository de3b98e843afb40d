using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

/// <summary>
/// The enrichment diagnostics, the background operations and the log folder; refreshed every two
/// seconds while open.
/// </summary>
public partial class TechnicalsWindow : Window
{
    private readonly TechnicalsViewModel _vm;
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    public TechnicalsWindow(TechnicalsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        _refreshTimer.Tick += (_, _) => vm.Refresh();
        Loaded += (_, _) =>
        {
            vm.Refresh();
            _refreshTimer.Start();
        };
        // The view model's queue subscriptions end with the window.
        Closed += (_, _) =>
        {
            _refreshTimer.Stop();
            vm.Dispose();
        };
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => _vm.Refresh();

    private void OpenLogsFolder_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(_vm.LogFolderPath) { UseShellExecute = true }); }
        catch { /* a missing folder leaves the window as it is */ }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
