/*
 * Builds the address a new device should use to reach the local remote server, shows the Add
 * device dialog with it, and reloads the device list when the dialog reports a created token; any
 * failure is logged and shown in DevicesStatus.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Server;
using PelvaZo.UI.Views;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Opens the Add device dialog and reloads the Devices tab once a device token was created.
    /// </summary>
    private async Task AddDeviceAsync()
    {
        try
        {
            string bindMode = RemoteServerBindMode;
            // The Lan bind mode advertises this machine's name; any other mode advertises
            // loopback.
            string advertiseHost = string.Equals(bindMode, "Lan", StringComparison.OrdinalIgnoreCase)
                ? Environment.MachineName
                : "127.0.0.1";
            string scheme = string.Equals(RemoteServerTlsMode, "None", StringComparison.OrdinalIgnoreCase) ? "http" : "https";
            string pendingEndpoint = $"{scheme}://{advertiseHost}:{RemoteServerPort}";
            // A fingerprint is passed on only when TLS is on and one is stored.
            string? localFingerprint = string.Equals(RemoteServerTlsMode, "None", StringComparison.OrdinalIgnoreCase)
                ? null
                : (string.IsNullOrEmpty(RemoteServerCertFingerprint) ? null : RemoteServerCertFingerprint);

            (string endpoint, string? fingerprint) = RemotePairingEndpoint.Resolve(
                RemoteServerPublicEndpoint, pendingEndpoint, localFingerprint);

            var dialog = new AddDeviceDialog(_tokenService, endpoint, Environment.MachineName, fingerprint);
            // The owner stays null when no window is active.
            dialog.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            dialog.ShowDialog();
            // A dialog closed without creating a token leaves the list unreloaded.
            if (dialog.CreatedTokenId is not null)
                await LoadDevicesAsync(default);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Add-device dialog failed.");
            DevicesStatus = $"Add device failed: {ex.Message}";
        }
    }
}
