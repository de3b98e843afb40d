/*
 * Shows whether the app runs against the local library or a remote server, and lets the user
 * connect or disconnect. Refresh runs on Loaded and after each action. It reads the first
 * UserPreferences row and the stored connection, then picks the texts and buttons to show. Connect
 * opens a modal dialog built from services in the app's provider. Disconnect clears the stored
 * connection and its pinned certificate, then writes Local into preferences. Neither action
 * switches the live session; both tell the user to restart.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelvaZo.Remote.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Models;

namespace PelvaZo.UI.Views.Controls;

public partial class SettingsRemoteConnectionTab : UserControl
{
    public SettingsRemoteConnectionTab()
    {
        InitializeComponent();
        // Refreshing on Loaded rather than once in the constructor reads the current state again
        // each time the tab is put back into the visual tree.
        Loaded += (_, _) => Refresh();
    }

    private IServiceProvider? Services => ((App)Application.Current).Services;

    private void Refresh()
    {
        var services = Services;
        // Without a provider only ModeText changes; the other texts and the button states keep
        // whatever they held.
        if (services is null)
        {
            ModeText.Text = "Unknown";
            return;
        }

        try
        {
            using var db = services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>()
                .CreateDbContext();
            // Only the first preferences row is consulted, read without tracking since nothing is
            // saved here; a missing row counts as Local.
            var prefs = db.UserPreferences.AsNoTracking().FirstOrDefault();
            // The comparison ignores case, so "remote" or "REMOTE" also selects Remote; null or
            // any other value gives Local.
            var mode = string.Equals(prefs?.ConnectionMode, "Remote", StringComparison.OrdinalIgnoreCase)
                ? "Remote"
                : "Local";

            // GetService returns null for a missing store registration instead of throwing, which
            // leaves blob null and selects the Local branch.
            var store = services.GetService<IRemoteConnectionStore>();
            var blob = store?.TryLoad();

            // Remote is shown only when the preference says Remote and a stored connection exists.
            // A Remote preference without a stored connection displays as Local.
            if (string.Equals(mode, "Remote", StringComparison.OrdinalIgnoreCase) && blob is not null)
            {
                ModeText.Text = "Remote";
                ServerText.Text = $"{blob.ServerName ?? "(unnamed server)"} — {blob.Endpoint}";
                ConnectButton.Visibility = Visibility.Collapsed;
                DisconnectButton.Visibility = Visibility.Visible;
                // The status comes from the presentation state when that service is registered and
                // its text is non-null; otherwise the restart note is shown.
                StatusText.Text = services
                    .GetService<PelvaZo.Presentation.ViewModels.RemoteSessionPresentationState>()?
                    .StatusText ?? "Remote connection will activate after restart.";
            }
            else
            {
                ModeText.Text = "Local";
                ServerText.Text = blob is null
                    ? "Reads the local library at the configured database path."
                    : $"Stored connection: {blob.ServerName ?? blob.Endpoint} (not active — mode is Local).";
                ConnectButton.Visibility = Visibility.Visible;
                // In Local mode Disconnect still appears while a stored connection exists, so an
                // inactive connection can be removed.
                DisconnectButton.Visibility = blob is null ? Visibility.Collapsed : Visibility.Visible;
                StatusText.Text = string.Empty;
            }
        }
        catch (Exception ex)
        {
            // A failure reading preferences or the store leaves the buttons and StatusText as they
            // were and shows the exception message.
            ModeText.Text = "Unknown";
            ServerText.Text = $"Could not read preferences: {ex.Message}";
        }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        var services = Services;
        var window = Window.GetWindow(this);
        // The window becomes the dialog's owner. Without it or the provider, the click does
        // nothing.
        if (services is null || window is null) return;

        var store = services.GetRequiredService<IRemoteConnectionStore>();
        var certStore = services.GetRequiredService<IPinnedCertStore>();
        var factory = services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        var discovery = services.GetRequiredService<IServerDiscoveryService>();
        var validator = services.GetRequiredService<IRemoteConnectionValidator>();

        var dialog = new ConnectRemoteDialog(store, certStore, factory, discovery, validator)
        {
            Owner = window,
        };

        dialog.ShowDialog();
        // Refresh runs before the restart note is set, because it rewrites StatusText and would
        // otherwise erase the note.
        Refresh();

        if (dialog.RestartRequested)
            StatusText.Text = "Connection saved. Please close and reopen PelvaZo to switch to Remote mode.";
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        var services = Services;
        if (services is null) return;

        // The button stays disabled for the whole async run, so a second click cannot start an
        // overlapping disconnect. The finally block re-enables it even on failure.
        DisconnectButton.IsEnabled = false;
        try
        {
            var store = services.GetRequiredService<IRemoteConnectionStore>();
            var certStore = services.GetRequiredService<IPinnedCertStore>();
            var factory = services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();

            // Loaded before Clear because its endpoint is still needed afterwards to build the
            // certificate pin key.
            var existing = store.TryLoad();

            store.Clear();
            if (existing is not null && !string.IsNullOrWhiteSpace(existing.CertFingerprint))
            {
                var uri = new Uri(existing.Endpoint, UriKind.Absolute);
                // The pin key is the host alone on the scheme's default port, otherwise host:port.
                // For example, https on 443 gives just the host, and on 8443 gives "host:8443". A
                // non-absolute endpoint makes the Uri constructor throw into the catch, after the
                // store is already cleared.
                var pinKey = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
                // ConfigureAwait(true) resumes on the UI thread, which the later control updates
                // need.
                await certStore.RemoveAsync(pinKey).ConfigureAwait(true);
            }

            await using var ctx = await factory.CreateDbContextAsync().ConfigureAwait(true);
            var prefs = await ctx.UserPreferences.FirstOrDefaultAsync().ConfigureAwait(true);
            // With no preferences row nothing is written, and Refresh already treats a missing row
            // as Local.
            if (prefs is not null)
            {
                prefs.ConnectionMode = "Local";
                prefs.UpdatedAt = DateTime.UtcNow;
                await ctx.SaveChangesAsync().ConfigureAwait(true);
            }

            // Refresh comes first and the message second, because Refresh clears StatusText in its
            // Local branch.
            Refresh();
            StatusText.Text = "Disconnected. Please close and reopen PelvaZo to return to Local mode.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Disconnect failed: {ex.Message}";
        }
        finally
        {
            DisconnectButton.IsEnabled = true;
        }
    }
}
