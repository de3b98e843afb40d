using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Server;
using PelvaZo.Remote.Server.Transcoding;

namespace PelvaZo.UI.Avalonia.Views.Controls;

/// <summary>
/// The hosted remote server's settings, bound to the settings view model, and the FFmpeg that its
/// transcoded streams need: its state, and the pinned install with its progress.
/// </summary>
public partial class SettingsRemoteServerTab : UserControl
{
    private CancellationTokenSource? _ffmpegCancellation;

    public SettingsRemoteServerTab()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshFfmpegStatusAsync();
        // Leaving the tab cancels a running install rather than letting it finish unseen.
        Unloaded += (_, _) => _ffmpegCancellation?.Cancel();
    }

    private async void FfmpegInstall_Click(object? sender, RoutedEventArgs e)
    {
        // The source is both the cancel signal and the "install running" flag.
        _ffmpegCancellation = new CancellationTokenSource();
        SetInstalling(true);
        var installed = false;
        try
        {
            var provisioner = App.Services?.GetService<FfmpegProvisioner>()
                ?? throw new InvalidOperationException("FFmpeg installer is unavailable.");
            var progress = new Progress<FfmpegInstallProgress>(p => FfmpegProgressText.Text = p.TotalBytes is > 0
                ? $"{p.Stage} ({p.BytesReceived * 100 / p.TotalBytes.Value}%)"
                : p.Stage);
            var result = await provisioner.InstallAsync(progress: progress, cancellationToken: _ffmpegCancellation.Token);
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
            _ffmpegCancellation.Dispose();
            _ffmpegCancellation = null;
            SetInstalling(false);
            // After a failure the message above stays; after success the runtime check replaces it.
            await RefreshFfmpegStatusAsync(preserveMessage: !installed);
        }
    }

    private void FfmpegCancel_Click(object? sender, RoutedEventArgs e) => _ffmpegCancellation?.Cancel();

    private void SetInstalling(bool installing)
    {
        FfmpegInstallButton.IsEnabled = !installing;
        FfmpegCancelButton.IsVisible = installing;
        FfmpegProgressText.IsVisible = installing;
    }

    private async Task RefreshFfmpegStatusAsync(bool preserveMessage = false)
    {
        var installationStatus = FfmpegManagedPaths.GetDefaultStatus();
        FfmpegInstallButton.Content = installationStatus.State switch
        {
            FfmpegInstallationState.Verified => "Update pinned FFmpeg",
            FfmpegInstallationState.Corrupt => "Repair pinned FFmpeg",
            FfmpegInstallationState.Unsupported => "FFmpeg unavailable",
            _ => "Install pinned FFmpeg"
        };
        // A refresh during an install leaves the button disabled.
        if (_ffmpegCancellation is null)
            FfmpegInstallButton.IsEnabled = installationStatus.State != FfmpegInstallationState.Unsupported;
        if (preserveMessage)
            return;

        var options = App.Services?.GetService<RemoteServerOptions>();
        var resolver = new FfmpegExecutableResolver(options?.FfmpegPath, FfmpegManagedPaths.TryGetDefaultExecutablePath);
        var runtimeStatus = await new FfmpegAvailabilityChecker().CheckAsync(resolver);
        FfmpegStatusText.Text = FfmpegStatusPresentation.Describe(runtimeStatus, installationStatus);
    }
}
