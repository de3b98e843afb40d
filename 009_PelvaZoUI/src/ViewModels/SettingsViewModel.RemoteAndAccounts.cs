/*
 * Handles the remote-access and account parts of the settings page: Spotify and Last.fm sign-in,
 * the remote server's token, paired devices and certificate, and the favorites export path. Each
 * command reads bound fields and passes them to an injected service or dialog, then reports the
 * result in a shared status string such as RemoteServerStatus, DevicesStatus or
 * LastFmScrobblingStatus, so the most recent action's text wins. Secrets typed into fields are
 * cleared once the service accepts them. Last.fm sign-in takes two commands in order, begin then
 * complete, and every Last.fm change ends by rereading the ownership summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Scrobbling;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Server.Tls;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Windows;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Needs either a typed client id or one already in the credential store. A typed id is stored
    /// first and the field is cleared, so the bound field never keeps it after a connect attempt.
    /// </summary>
    [RelayCommand]
    private async Task ConnectSpotifyAsync(CancellationToken ct)
    {
        // When both sources are empty, the method returns before IsSpotifyConnecting is set, so
        // the busy flag never flips.
        if (string.IsNullOrWhiteSpace(SpotifyClientId)
            && !_credentials.HasCredential(SpotifyClientIdResource))
        {
            SpotifyConnectionStatus = "Enter your Spotify Client ID first";
            return;
        }

        IsSpotifyConnecting = true;
        SpotifyConnectionStatus = "Opening browser for authorization…";

        try
        {
            var clientId = SpotifyClientId;
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                _credentials.StoreCredential(SpotifyClientIdResource,
                    CredentialUser, clientId);
                SpotifyClientId = string.Empty;
                SpotifyClientIdStatus = "[saved]";
            }
            else
            {
                // A stored id is used only when the field is blank; the check at the top makes
                // sure one of the two sources was present.
                clientId = _credentials.GetCredential(SpotifyClientIdResource);
            }

            var result = await _spotifyConnector.AuthorizeAsync(clientId!, ct);
            if (result.Success)
            {
                IsSpotifyConnected = true;
                SpotifyConnectionStatus = $"Connected as {result.DisplayName}";
            }
            else
            {
                IsSpotifyConnected = false;
                SpotifyConnectionStatus = result.ErrorMessage ?? "Authorization failed";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation only changes the status text; IsSpotifyConnected keeps whatever value
            // it had before.
            SpotifyConnectionStatus = "Authorization cancelled";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Spotify authorization failed");
            SpotifyConnectionStatus = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the connect button is always
            // re-enabled.
            IsSpotifyConnecting = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectSpotifyAsync(CancellationToken ct)
    {
        // The flag and status change only after DisconnectAsync completes.
        await _spotifyConnector.DisconnectAsync(ct);
        IsSpotifyConnected = false;
        SpotifyConnectionStatus = "Not connected";
    }

    // ------------------------------------------------------------ Remote Server (FEAT-005 S3)

    /// <summary>
    /// Updates the human-readable remote-server status line shown below the settings
    /// card. Reports the current endpoint (bind mode + port + running flag) so the
    /// user can glance at the resolved configuration without opening the JSON file.
    /// </summary>
    private void UpdateRemoteServerStatus()
    {
        if (!RemoteServerEnabled)
        {
            RemoteServerStatus = "Server disabled.";
            return;
        }

        var bindHost = string.Equals(RemoteServerBindMode, "Lan", StringComparison.OrdinalIgnoreCase)
            ? "0.0.0.0"
            : "127.0.0.1";
        // Reads the controller's state at the moment of the call, so the text stays the same until
        // this method runs again.
        var state = _remoteServerController.IsRunning ? "Running" : "Stopped";
        // Any TLS mode other than "None" is shown as https, including values this class does not
        // otherwise handle.
        var scheme = string.Equals(RemoteServerTlsMode, "None", StringComparison.OrdinalIgnoreCase) ? "http" : "https";
        var tls = string.Equals(RemoteServerTlsMode, "None", StringComparison.OrdinalIgnoreCase)
            ? "TLS=Off"
            : $"TLS={RemoteServerTlsMode}";
        RemoteServerStatus = $"{state} at {scheme}://{bindHost}:{RemoteServerPort} ({RemoteServerBindMode}, {tls})";
    }

    [RelayCommand]
    private async Task RegenerateRemoteServerTokenAsync(CancellationToken ct)
    {
        try
        {
            // On success the new token replaces the shown one and is revealed right away. On
            // failure RemoteServerToken keeps the old value.
            var fresh = await _remoteTokenStore.RegenerateAsync(ct);
            RemoteServerToken = fresh;
            RemoteServerTokenRevealed = true;
            RemoteServerStatus = "Token regenerated. Update your clients.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to regenerate remote server token.");
            RemoteServerStatus = $"Token regeneration failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CopyRemoteServerToken()
    {
        // A null or empty token does nothing, not even a status change.
        if (string.IsNullOrEmpty(RemoteServerToken))
        {
            return;
        }

        try
        {
            // Clipboard access can throw when another process holds the clipboard, so the failure
            // is logged as a warning and shown in the status instead of escaping the command.
            System.Windows.Clipboard.SetText(RemoteServerToken);
            RemoteServerStatus = "Token copied to clipboard.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy remote server token.");
            RemoteServerStatus = "Failed to copy token to clipboard.";
        }
    }

    /// <summary>
    /// Toggles the Shown/Hidden state of the API token TextBox on the Settings page.
    /// </summary>
    [RelayCommand]
    private void ToggleRemoteServerTokenReveal()
    {
        RemoteServerTokenRevealed = !RemoteServerTokenRevealed;
    }

    /// <summary>
    /// Refreshes the device-pairing list from the underlying token service. Wired
    /// to the Settings page's "Refresh" button and called after every revoke
    /// operation.
    /// </summary>
    public async Task LoadDevicesAsync(CancellationToken ct = default)
    {
        IsLoadingDevices = true;
        try
        {
            // Revoked devices are included, so the list shows both states. Devices is cleared only
            // after the await returns, so if ListAsync throws, the rows shown before stay in
            // place.
            var rows = await _tokenService.ListAsync(includeRevoked: true, ct);
            Devices.Clear();
            foreach (var row in rows)
            {
                Devices.Add(new DeviceRowViewModel(row));
            }

            // For three rows with one revoked, the status reads "2 active, 1 revoked."
            DevicesStatus = Devices.Count == 0
                ? "No devices yet. Click “Add device” to pair one."
                : $"{Devices.Count(d => !d.IsRevoked)} active, {Devices.Count(d => d.IsRevoked)} revoked.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load remote device list.");
            DevicesStatus = $"Failed to load devices: {ex.Message}";
        }
        finally
        {
            IsLoadingDevices = false;
        }
    }

    /// <summary>
    /// Revokes the selected (or explicitly passed) device after confirmation.
    /// Already-revoked rows are left untouched.
    /// </summary>
    [RelayCommand]
    private async Task RevokeDeviceAsync(DeviceRowViewModel? row)
    {
        // An explicit command parameter wins; SelectedDevice is used only when none is passed.
        // Null rows and rows already revoked are ignored.
        row ??= SelectedDevice;
        if (row is null || row.IsRevoked)
        {
            return;
        }

        // Nothing changes if the user declines the dialog.
        if (!await _confirmationDialogService.ConfirmAsync(
                $"The device “{row.Name}” will stop working immediately and cannot be restored. You can issue a new token if needed.",
                "Revoke device?"))
        {
            return;
        }

        try
        {
            // Neither call takes a cancellation token. The reload brings back the revoked row in
            // its new state, and the line after it replaces the count summary that
            // LoadDevicesAsync just wrote.
            await _tokenService.RevokeAsync(row.Id, CancellationToken.None);
            await LoadDevicesAsync(CancellationToken.None);
            DevicesStatus = $"Revoked “{row.Name}”.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to revoke remote device id={Id}", row.Id);
            DevicesStatus = $"Revoke failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        // Uses the default token, so a refresh cannot be cancelled.
        await LoadDevicesAsync();
    }

    // ------------------------------------------------------------ self-signed cert (S7)

    /// <summary>
    /// Refreshes the certificate fingerprint shown under the cert card. Reports an
    /// empty string when TLS is off or the fingerprint cannot be read.
    /// </summary>
    private async Task RefreshCertificateFingerprintAsync(CancellationToken ct = default)
    {
        try
        {
            // There are three cases. "None" clears the fingerprint. "SelfSigned" loads the
            // certificate through the provisioner and formats it. Any other mode uses the
            // provisioner's CurrentFingerprint, or empty when that is null.
            if (string.Equals(RemoteServerTlsMode, "None", StringComparison.OrdinalIgnoreCase))
            {
                RemoteServerCertFingerprint = string.Empty;
                return;
            }

            if (string.Equals(RemoteServerTlsMode, "SelfSigned", StringComparison.OrdinalIgnoreCase))
            {
                var cert = await _certificateProvisioner.EnsureLoadedAsync(ct);
                RemoteServerCertFingerprint = CertificateProvisioner.FormatFingerprint(cert);
                return;
            }

            RemoteServerCertFingerprint = _certificateProvisioner.CurrentFingerprint ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh remote server certificate fingerprint.");
            // Every failure leaves an empty fingerprint, which also disables the copy command's
            // effect.
            RemoteServerCertFingerprint = string.Empty;
        }
    }

    /// <summary>
    /// Parses a comma/semicolon/newline-separated list of networks from the
    /// UI into a list of trimmed tokens. Empty entries are dropped.
    /// </summary>
    private static IEnumerable<string> SplitNetworks(string raw)
    {
        // Being an iterator, this check runs only when the result is first enumerated. Null or
        // whitespace input yields nothing.
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        foreach (var part in raw.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = part.Trim();
            if (trimmed.Length > 0)
            {
                yield return trimmed;
            }
        }
    }

    /// <summary>
    /// Destructive cert regeneration. Confirms with the user first, then
    /// regenerates the certificate and shows its new fingerprint.
    /// </summary>
    [RelayCommand]
    private async Task RegenerateCertificateAsync(CancellationToken ct)
    {
        // Confirmation comes first; declining leaves the certificate and fingerprint unchanged.
        if (!await _confirmationDialogService.ConfirmAsync(
                "Regenerate the server certificate? All paired devices will need to re-pair.",
                "Regenerate certificate?"))
        {
            return;
        }

        try
        {
            var newCert = await _certificateProvisioner.RegenerateAsync(ct);
            // The fingerprint is formatted from the returned certificate rather than read back
            // from the provisioner.
            RemoteServerCertFingerprint = CertificateProvisioner.FormatFingerprint(newCert);
            RemoteServerStatus = "Certificate regenerated. Re-pair your devices.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to regenerate remote server certificate.");
            RemoteServerStatus = $"Certificate regeneration failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CopyCertificateFingerprint()
    {
        // Same guard and clipboard handling as the token copy: empty means no action, and a
        // clipboard failure becomes a status message.
        if (string.IsNullOrEmpty(RemoteServerCertFingerprint))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(RemoteServerCertFingerprint);
            RemoteServerStatus = "Fingerprint copied to clipboard.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy certificate fingerprint.");
            RemoteServerStatus = "Failed to copy fingerprint.";
        }
    }

    [RelayCommand]
    private void PickUserCert()
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select PFX certificate",
                Filter = "PFX files (*.pfx;*.p12)|*.pfx;*.p12|All files (*.*)|*.*",
            };
            // ShowDialog returns a nullable bool, and only true updates the path, so cancelling
            // keeps the previous selection. Exceptions are only logged, with no status change.
            if (dialog.ShowDialog() == true)
            {
                RemoteServerUserCertPath = dialog.FileName;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to pick user certificate.");
        }
    }

    [RelayCommand]
    private async Task SaveUserCertPasswordAsync(CancellationToken ct)
    {
        // An empty password is rejected with a status message and never reaches the store.
        if (string.IsNullOrEmpty(RemoteServerUserCertPassword))
        {
            RemoteServerStatus = "Enter a password before saving.";
            return;
        }

        try
        {
            // Saved under the fixed key "user-cert". The field is cleared only after the store
            // succeeds, so on failure the typed password is still there to retry.
            await _certificatePasswordStore.SetAsync("user-cert", RemoteServerUserCertPassword, ct);
            RemoteServerUserCertPassword = string.Empty;
            RemoteServerStatus = "Certificate password saved.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save user certificate password.");
            RemoteServerStatus = $"Password save failed: {ex.Message}";
        }
    }

    // ------------------------------------------------------------ favorites export

    /// <summary>Favorites AutoExport destination and trigger settings.</summary>
    public FavoritesExportSettingsViewModel? FavoritesExport { get; private set; }

    /// <summary>The "Choose..." action for the AutoExport destination, local mode
    /// only. The result only updates the local field.</summary>
    [RelayCommand]
    private async Task BrowseFavoritesExportPathAsync()
    {
        // Only available in local mode and when a favorites dialog service exists. A null result
        // means the dialog was cancelled, and the path is left as it was.
        if (!IsLocalMode || _favoritesFileDialogs is null)
        {
            return;
        }

        var path = await _favoritesFileDialogs.SaveFileAsync(
            "Favorites auto-export destination",
            defaultExtension: "m3u",
            filters: new[] { "M3U playlists|*.m3u;*.m3u8" });
        if (path is not null)
        {
            FavoritesAutoExportPath = path;
        }
    }

    /// <summary>
    /// Runs <paramref name="persist"/> through the favorites coordinator when one
    /// is wired; otherwise runs it directly.
    /// </summary>
    private async Task PersistFavoritesSettingsAsync(Func<CancellationToken, Task> persist, CancellationToken ct)
    {
        // With a coordinator, the save runs inside SaveSettingsAsync; without one, persist is
        // awaited directly with the same token.
        if (_favoritesCoordinator is not null)
        {
            await _favoritesCoordinator.SaveSettingsAsync(persist, ct);
            return;
        }

        await persist(ct);
    }

    // ------------------------------------------------------------------ Last.fm

    /// <summary>
    /// Ownership/pending/unassigned view for the CURRENT account, from the
    /// account manager, plus the delivery status when scrobbling is wired.
    /// Does NOT touch <see cref="EnableLastFmScrobbling"/>.
    /// </summary>
    private async Task RefreshLastFmOwnershipAsync(CancellationToken ct = default)
    {
        // Does nothing when no account manager exists. Without a scrobbling service,
        // LastFmDeliveryStatus keeps its previous text.
        if (_lastFmAccounts is null)
        {
            return;
        }

        if (_lastFmScrobbling is not null)
        {
            var delivery = await _lastFmScrobbling.GetDeliveryStatusAsync(ct);
            LastFmDeliveryStatus = LastFmDeliveryStatusFormatter.Format(delivery);
        }

        var summary = await _lastFmAccounts.GetOwnershipSummaryAsync(ct);
        var state = _lastFmAccounts.State;
        // Being connected means having a session fingerprint; verification of the account key is a
        // separate, later state.
        var connected = state.SessionFingerprint is not null;
        IsLastFmAuthenticated = connected;

        // There are three outcomes: not connected; connected with a verified account key, which
        // shows the username; or connected without a key, which shows the verification error or
        // the pending message.
        LastFmScrobblingStatus = !connected
            ? "Not connected"
            : state.AccountKey is not null
                ? $"Connected as {summary.Username}"
                : state.VerificationError ?? "Account verification pending — plays are held.";
        // For counts 4, 2, 1 and 0 this reads "Pending for this account: 4. Held for other
        // accounts: 2. Unassigned: 1. Awaiting session verification: 0."
        LastFmQueueStatus =
            $"Pending for this account: {summary.CurrentAccount}. "
            + $"Held for other accounts: {summary.OtherAccounts}. Unassigned: {summary.Unassigned}. "
            + $"Awaiting session verification: {summary.AwaitingVerification}.";
        HasUnassignedLastFmPlays = summary.Unassigned > 0;
        // Assigning needs both unassigned plays and an account key from the summary, so a pending
        // verification hides the assign option while discarding stays possible.
        CanAssignLastFmPlays = HasUnassignedLastFmPlays && summary.AccountKey is not null;
    }

    [RelayCommand]
    private Task RefreshLastFmQueueAsync(CancellationToken ct) => RefreshLastFmOwnershipAsync(ct);

    [RelayCommand]
    private async Task ConnectLastFmAsync(CancellationToken ct)
    {
        if (_lastFmAccounts is null)
        {
            return;
        }

        IsLastFmAuthenticating = true;
        try
        {
            // Each value is chosen on its own: a typed field wins and the stored credential fills
            // in when it is blank. A typed key can therefore pair with a stored secret.
            var key = string.IsNullOrWhiteSpace(LastFmApiKey) ? _credentials.GetCredential(LastFmResource) : LastFmApiKey;
            var secret = string.IsNullOrWhiteSpace(LastFmSharedSecret) ? _credentials.GetCredential(LastFmSharedSecretResource) : LastFmSharedSecret;
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
            {
                // Thrown only so the shared catch below puts the message into the status line.
                throw new InvalidOperationException("Enter the API key and shared secret first.");
            }

            var authorizationUri = await _lastFmAccounts.BeginAuthenticationAsync(key!, secret!, ct);
            // The fields are cleared and marked saved only after BeginAuthenticationAsync returns,
            // so a failure keeps what the user typed.
            LastFmApiKey = LastFmSharedSecret = string.Empty;
            LastFmKeyStatus = LastFmSharedSecretStatus = "[saved]";
            // UseShellExecute lets the operating system open the authorization URI in the default
            // browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authorizationUri.AbsoluteUri) { UseShellExecute = true });
            // Marks that the browser step is under way; CompleteLastFmAuthAsync is the second step
            // and clears this flag.
            LastFmAuthorizationPending = true;
            LastFmScrobblingStatus = "Authorize in your browser, then click Complete Authorization.";
        }
        catch (Exception ex)
        {
            LastFmScrobblingStatus = ex.Message;
        }
        finally
        {
            IsLastFmAuthenticating = false;
        }
    }

    [RelayCommand]
    private async Task CompleteLastFmAuthAsync(CancellationToken ct)
    {
        if (_lastFmAccounts is null)
        {
            return;
        }

        IsLastFmAuthenticating = true;
        try
        {
            // EnableLastFmScrobbling is turned on in the view model only. The refresh rewrites
            // LastFmScrobblingStatus, so the save reminder has to be appended after it.
            await _lastFmAccounts.CompleteAuthenticationAsync(ct);
            LastFmAuthorizationPending = false;
            EnableLastFmScrobbling = true;
            await RefreshLastFmOwnershipAsync(ct);
            LastFmScrobblingStatus += " Save settings to enable collection.";
        }
        catch (Exception ex)
        {
            LastFmScrobblingStatus = ex.Message;
        }
        finally
        {
            IsLastFmAuthenticating = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectLastFmAsync(CancellationToken ct)
    {
        if (_lastFmAccounts is null)
        {
            return;
        }

        try
        {
            // Scrobbling is turned off and the pending flag cleared only after the manager
            // disconnects; the refresh then shows "Not connected" when the session fingerprint is
            // gone.
            await _lastFmAccounts.DisconnectAsync(ct);
            LastFmAuthorizationPending = false;
            EnableLastFmScrobbling = false;
            await RefreshLastFmOwnershipAsync(ct);
        }
        catch (Exception ex)
        {
            LastFmScrobblingStatus = ex.Message;
        }
    }

    /// <summary>
    /// Assigning and discarding share one path that differs only in the discard flag.
    /// </summary>
    [RelayCommand]
    private Task AssignLastFmPlaysAsync(CancellationToken ct) => ResolveLastFmPlaysAsync(discard: false, ct);

    [RelayCommand]
    private Task DiscardLastFmPlaysAsync(CancellationToken ct) => ResolveLastFmPlaysAsync(discard: true, ct);

    private async Task ResolveLastFmPlaysAsync(bool discard, CancellationToken ct)
    {
        if (_lastFmAccounts is null)
        {
            return;
        }

        try
        {
            // The summary is read before the ids are captured. Its AccountKey and Username are
            // what the dialog names and what the plays are assigned to.
            var summary = await _lastFmAccounts.GetOwnershipSummaryAsync(ct);
            var ids = await _lastFmAccounts.CaptureUnassignedAsync(ct);
            // With nothing unassigned, the view is just refreshed and no dialog appears.
            if (ids.Length == 0)
            {
                await RefreshLastFmOwnershipAsync(ct);
                return;
            }

            // Only assigning needs a verified account; discarding works without one and passes a
            // null key below.
            if (!discard && summary.AccountKey is null)
            {
                throw new InvalidOperationException("Verify the connected account before assigning plays.");
            }
            // For three captured ids with discard set, the prompt reads "Permanently discard these
            // 3 unassigned plays? This cannot be undone."
            var action = discard
                ? $"Permanently discard these {ids.Length} unassigned plays? This cannot be undone."
                : $"Assign these {ids.Length} unassigned plays to {summary.Username}? They may include listening from a different account.";
            if (!await _confirmationDialogService.ConfirmAsync(action, "Last.fm queued plays"))
            {
                return;
            }

            // Only the ids captured before the dialog are resolved, so plays that arrive while it
            // is open are not touched. The count returned comes from the manager, and this status
            // replaces the one the refresh just set.
            var changed = await _lastFmAccounts.ResolveUnassignedAsync(ids, summary.AccountKey, discard, ct);
            await RefreshLastFmOwnershipAsync(ct);
            LastFmScrobblingStatus = $"{changed} plays {(discard ? "discarded" : "assigned")}.";
        }
        catch (Exception ex)
        {
            LastFmScrobblingStatus = ex.Message;
        }
    }

}
