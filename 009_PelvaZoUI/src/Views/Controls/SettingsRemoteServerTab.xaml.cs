/*
 * Installs or updates a managed FFmpeg copy from this settings tab, reports its progress and lets
 * the user cancel it. The status line is refreshed when the tab loads and again after each install
 * attempt. The install handler gets the provisioner from the app's services and reports progress
 * through a Progress callback that drives the bar and stage text. The shared cancellation source
 * is non-null only while an install runs, and the refresh method reads it to decide whether it may
 * set the install button's enabled state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Server;
using PelvaZo.Remote.Server.Transcoding;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.Views.Controls;

public partial class SettingsRemoteServerTab : UserControl
{
    /// <summary>
    /// Created at the start of each install and disposed and cleared in its finally block, so a
    /// non-null value means an install is in progress.
    /// </summary>
    private CancellationTokenSource? _ffmpegCancellation;

    public SettingsRemoteServerTab()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshFfmpegStatusAsync();
        // Leaving the tab cancels a running install; when none is running the null check makes
        // this a no-op.
        Unloaded += (_, _) => _ffmpegCancellation?.Cancel();
    }

    private async void FfmpegInstallButton_OnClick(object sender, RoutedEventArgs e)
    {
        _ffmpegCancellation = new CancellationTokenSource();
        SetInstalling(true);

        var installed = false;
        try
        {
            // A missing registration throws here and lands in the general catch, so the status
            // reads "FFmpeg installation failed: FFmpeg installer is unavailable."
            var provisioner = (App.Current as App)?.Services.GetService<FfmpegProvisioner>()
                ?? throw new InvalidOperationException("FFmpeg installer is unavailable.");
            var progress = new Progress<FfmpegInstallProgress>(UpdateFfmpegProgress);
            var result = await provisioner.InstallAsync(
                progress: progress,
                cancellationToken: _ffmpegCancellation.Token);

            FfmpegStatusText.Text = $"FFmpeg {result.Version} installed at {result.ExecutablePath}";
            installed = true;
        }
        catch (OfflineOperationException)
        {
            FfmpegStatusText.Text = "FFmpeg installation stopped in offline mode; the previous installation was preserved. Retry when online.";
        }
        catch (OperationCanceledException) when (_ffmpegCancellation.IsCancellationRequested)
        {
            FfmpegStatusText.Text = "FFmpeg installation canceled; the previous installation was preserved.";
        }
        catch (Exception ex)
        {
            FfmpegStatusText.Text = $"FFmpeg installation failed: {ex.Message}";
        }
        finally
        {
            // Clearing the field before the refresh lets RefreshFfmpegStatusAsync set the button's
            // enabled state again.
            _ffmpegCancellation.Dispose();
            _ffmpegCancellation = null;
            SetInstalling(false);
            // After a failure or cancel, the message set above is kept and only the button label
            // is updated; after success the runtime status replaces it.
            await RefreshFfmpegStatusAsync(preserveMessage: !installed);
        }
    }

    private void FfmpegCancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        _ffmpegCancellation?.Cancel();
    }

    private void UpdateFfmpegProgress(FfmpegInstallProgress progress)
    {
        FfmpegProgressText.Text = progress.Stage;
        // A null or zero total gives an indeterminate bar; with TotalBytes 1000 and BytesReceived
        // 250 the bar is a quarter full.
        if (progress.TotalBytes is > 0)
        {
            FfmpegProgressBar.IsIndeterminate = false;
            FfmpegProgressBar.Maximum = progress.TotalBytes.Value;
            FfmpegProgressBar.Value = progress.BytesReceived;
            return;
        }

        FfmpegProgressBar.IsIndeterminate = true;
    }

    private void SetInstalling(bool installing)
    {
        FfmpegInstallButton.IsEnabled = !installing;
        FfmpegCancelButton.Visibility = installing ? Visibility.Visible : Visibility.Collapsed;
        FfmpegProgressBar.Visibility = installing ? Visibility.Visible : Visibility.Collapsed;
        FfmpegProgressText.Visibility = installing ? Visibility.Visible : Visibility.Collapsed;

        if (!installing)
            FfmpegProgressBar.IsIndeterminate = false;
    }

    private async Task RefreshFfmpegStatusAsync(bool preserveMessage = false)
    {
        var installationStatus = FfmpegManagedPaths.GetDefaultStatus();
        // States other than these three fall back to the install label.
        FfmpegInstallButton.Content = installationStatus.State switch
        {
            FfmpegInstallationState.Verified => "Update pinned FFmpeg",
            FfmpegInstallationState.Corrupt => "Repair pinned FFmpeg",
            FfmpegInstallationState.Unsupported => "FFmpeg unavailable",
            _ => "Install pinned FFmpeg"
        };

        // While an install runs, SetInstalling controls the button, so this step is skipped;
        // otherwise an unsupported installation disables it.
        if (_ffmpegCancellation is null)
            FfmpegInstallButton.IsEnabled = installationStatus.State != FfmpegInstallationState.Unsupported;

        if (preserveMessage)
            return;

        // Without registered options the configured path is null, and the resolver relies on the
        // managed path lookup.
        var options = (App.Current as App)?.Services.GetService<RemoteServerOptions>();
        var resolver = new FfmpegExecutableResolver(
            configuredPath: options?.FfmpegPath,
            managedPathResolver: FfmpegManagedPaths.TryGetDefaultExecutablePath);
        var runtimeStatus = await new FfmpegAvailabilityChecker().CheckAsync(resolver);
        FfmpegStatusText.Text = FfmpegStatusPresentation.Describe(runtimeStatus, installationStatus);
    }
}
