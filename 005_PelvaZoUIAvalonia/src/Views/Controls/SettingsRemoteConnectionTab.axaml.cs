/*
 * Shows whether the app is set to read its local database or a paired remote server, and lets the
 * user pair or unpair. Refresh reads the connection mode from the first UserPreferences row and
 * the pairing from the connection store, then sets the texts and button visibility. It runs on
 * Loaded and after each connect or disconnect. Connect opens a dialog built from registered
 * services. Disconnect clears the pairing and its pinned certificate and writes Local mode, which
 * the status text says takes effect after a restart.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.Data;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class SettingsRemoteConnectionTab : UserControl
{
    public SettingsRemoteConnectionTab()
    {
        InitializeComponent();
        // Refresh runs on every Loaded event, so the tab shows current state each time it is
        // attached again.
        Loaded += (_, _) => Refresh();
    }

    private IServiceProvider? Services => App.Services;

    private void Refresh()
    {
        if (Services is null)
        {
            ModeText.Text = "Unknown";
            return;
        }

        try
        {
            using var db = Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContext();
            var prefs = db.UserPreferences.AsNoTracking().FirstOrDefault();
            // A missing row, a null mode or any value other than "Remote" in any letter case
            // counts as Local.
            var mode = string.Equals(prefs?.ConnectionMode, "Remote", StringComparison.OrdinalIgnoreCase) ? "Remote" : "Local";

            var store = Services.GetService<IRemoteConnectionStore>();
            var pairing = store?.TryLoad();

            // Remote is shown only when both the preference and a stored pairing exist, so a
            // Remote preference with no pairing is displayed as Local.
            if (string.Equals(mode, "Remote", StringComparison.OrdinalIgnoreCase) && pairing is not null)
            {
                ModeText.Text = "Remote";
                ServerText.Text = $"{pairing.ServerName ?? "(unnamed server)"} — {pairing.Endpoint}";
                ConnectButton.IsVisible = false;
                DisconnectButton.IsVisible = true;

                var state = Services.GetService<Presentation.ViewModels.RemoteSessionPresentationState>();
                StatusText.Text = state?.StatusText ?? "Remote connection will activate after restart.";
                return;
            }

            ModeText.Text = "Local";
            ServerText.Text = pairing is null
                ? "Reads the local library at the configured database path."
                : $"Stored connection: {pairing.ServerName ?? pairing.Endpoint} (not active — mode is Local).";
            ConnectButton.IsVisible = true;
            // In Local mode, Disconnect stays visible whenever a pairing is stored, so a leftover
            // pairing can still be removed.
            DisconnectButton.IsVisible = pairing is not null;
            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            // Only the mode and server texts change here, so buttons and status keep their
            // previous values.
            ModeText.Text = "Unknown";
            ServerText.Text = $"Could not read preferences: {ex.Message}";
        }
    }

    private async void Connect_Click(object? sender, RoutedEventArgs e)
    {
        var s = Services;
        var owner = TopLevel.GetTopLevel(this) as Window;
        // The dialog needs an owner window, so nothing happens if this control is not hosted in a
        // Window.
        if (s is null || owner is null)
        {
            return;
        }

        var store = s.GetRequiredService<IRemoteConnectionStore>();
        var pinned = s.GetRequiredService<IPinnedCertStore>();
        var dbF = s.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        var discovery = s.GetRequiredService<IServerDiscoveryService>();
        var validator = s.GetRequiredService<IRemoteConnectionValidator>();

        var dialog = new ConnectRemoteDialog(store, pinned, dbF, discovery, validator);
        await dialog.ShowDialog<bool>(owner);

        // The dialog's result is discarded, so the view is refreshed whether or not anything was
        // saved.
        Refresh();
        if (dialog.RestartRequested)
        {
            StatusText.Text = "Connection saved. Please close and reopen PelvaZo to switch to Remote mode.";
        }
    }

    private async void Disconnect_Click(object? sender, RoutedEventArgs e)
    {
        var s = Services;
        if (s is null)
        {
            return;
        }

        // Disabling the button blocks a second click while the awaits run, and finally re-enables
        // it even after a failure.
        DisconnectButton.IsEnabled = false;
        try
        {
            var store = s.GetRequiredService<IRemoteConnectionStore>();
            var pinned = s.GetRequiredService<IPinnedCertStore>();
            var dbF = s.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();

            // The pairing is loaded before Clear so its endpoint and fingerprint remain available
            // below.
            var old = store.TryLoad();
            store.Clear();

            // Forget the pinned server certificate for the old endpoint.
            if (old is not null && !string.IsNullOrWhiteSpace(old.CertFingerprint))
            {
                var oldUri = new Uri(old.Endpoint, UriKind.Absolute);
                var oldHost = oldUri.IsDefaultPort ? oldUri.Host : $"{oldUri.Host}:{oldUri.Port}";
                await pinned.RemoveAsync(oldHost);
            }

            // Force Local so the next launch reads from the local DB.
            await using var db = await dbF.CreateDbContextAsync();
            var prefs = await db.UserPreferences.FirstOrDefaultAsync();
            // With no preferences row nothing is written, which Refresh already treats as Local.
            if (prefs is not null)
            {
                prefs.ConnectionMode = "Local";
                prefs.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
            }

            // Refresh comes first because in Local mode it empties StatusText, which would erase
            // this message.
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
