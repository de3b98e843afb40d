/*
 * Runs the remote server the app hosts on a loopback port chosen for each test instance.
 * InitializeAsync composes the app with Register plus an in-memory credential provider, migrates,
 * and seeds one track. It then enables the server and sets its port through the settings view
 * model's save, creates the player, and starts the server. The tests call its routes with an
 * HttpClient on that port. They pair a device through the add-device dialog, drive the player
 * through the playback routes, and stop the server from a thread whose context drops posted work.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Tests.Client;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The remote server the desktop app hosts: enabled and saved in the settings, started as App
/// starts it after the main window, over the app's library and player, and stopped as the app
/// exits.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class HostedRemoteServerTests : IAsyncLifetime
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-app-server-");
    private readonly int _port = FreePort();
    private ServiceProvider _services = null!;
    private HttpClient _http = null!;

    /// <summary>
    /// Asks the OS for a free loopback port by binding to port 0; the listener is disposed on
    /// return, so the server can bind the same number later.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public Task InitializeAsync() => OnUiThread(async () =>
    {
        var services = new ServiceCollection();
        AppComposition.Register(services, new AppStorageProfile("Test", _root.FullName, _root.FullName, string.Empty));
        // Added after Register, so GetRequiredService resolves this one: the last registration of
        // a service wins.
        services.AddSingleton<IApiCredentialProvider>(new MemoryCredentials());
        _services = services.BuildServiceProvider();
        await AppComposition.MigrateDatabaseAsync(_services);
        await using (var db = await _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            var folder = new LibraryFolder { FolderName = "Music", FolderPath = _root.FullName, IsEnabled = true };
            db.Tracks.Add(new Track { LibraryFolder = folder, FilePath = Path.Combine(_root.FullName, "Low Tide.flac"), Title = "Low Tide", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        var settings = _services.GetRequiredService<SettingsViewModel>();
        await settings.LoadAsync();
        settings.RemoteServerEnabled = true;
        settings.RemoteServerPort = _port;
        // The enabled flag and the port reach the server's start through the settings save, as
        // they would from the screen.
        await settings.SaveCommand.ExecuteAsync(null);

        // The player exists before the server, as the main window builds it.
        _services.GetRequiredService<PlaybackControlsViewModel>();
        await AppComposition.StartRemoteServerAsync(_services);
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}") };
    });

    [Fact]
    public async Task The_server_the_settings_enable_answers_at_start_and_stops_on_exit()
    {
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("/api/v1/health")).StatusCode);

        // The exit handler waits on the UI thread, which runs nothing posted to it meanwhile.
        var exit = new Thread(() =>
        {
            // StopRemoteServer runs here on a background thread whose current context is
            // WaitingUiThread, so any continuation posted to that context is dropped and the stop
            // has to finish without one.
            SynchronizationContext.SetSynchronizationContext(new WaitingUiThread());
            AppComposition.StopRemoteServer(_services);
        }) { IsBackground = true };
        exit.Start();
        Assert.True(exit.Join(TimeSpan.FromSeconds(30)), "The stop waited for the UI thread.");
        // With the server stopped, the connection fails outright, which HttpClient throws as
        // HttpRequestException instead of returning a status.
        await Assert.ThrowsAsync<HttpRequestException>(() => _http.GetAsync("/api/v1/health"));
    }

    [Fact]
    public Task A_device_added_in_the_settings_pairs_and_its_revoke_refuses_its_token() => OnUiThread(async () =>
    {
        var window = _services.GetRequiredService<MainWindow>();
        window.Show();
        var settings = _services.GetRequiredService<SettingsViewModel>();
        await settings.LoadAsync();

        // Not awaited yet: the command shows the dialog and waits on it, so the dialog is found,
        // filled in and clicked first, and the command is awaited after the dialog closes.
        var adding = settings.AddDeviceCommand.ExecuteAsync(null);
        var dialog = await OwnedWindowAsync<AddDeviceDialog>(window);
        dialog.FindControl<TextBox>("DeviceNameBox")!.Text = "phone";
        dialog.FindControl<Button>("PrimaryAction")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Polls up to 50 times at 100 ms for the pairing text the click produces.
        for (var wait = 0; wait < 50 && string.IsNullOrEmpty(dialog.FindControl<TextBox>("PairingBox")!.Text); wait++) await Task.Delay(100);
        var pairing = PairingBlob.Decode(dialog.FindControl<TextBox>("PairingBox")!.Text!);
        dialog.Close();
        await adding;

        Assert.Equal(_http.BaseAddress, new Uri(pairing.Endpoint));
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pairing.Token);
        // The decoded token authorises the tracks route, which lists the seeded "Low Tide".
        Assert.Contains("Low Tide", await _http.GetStringAsync("/api/v1/tracks"));

        var revoking = settings.RevokeDeviceCommand.ExecuteAsync(settings.Devices.Single(d => d.Name == "phone"));
        (await OwnedWindowAsync<ConfirmationDialog>(window)).FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await revoking;
        // The same token, revoked through the confirmation dialog, is now refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/v1/tracks")).StatusCode);
        window.Close();
    });

    /// <summary>
    /// Polls for five seconds for a window of type T owned by owner; Single throws if there is
    /// none, or more than one.
    /// </summary>
    private static async Task<T> OwnedWindowAsync<T>(Window owner) where T : Window
    {
        for (var wait = 0; wait < 50 && !owner.OwnedWindows.OfType<T>().Any(); wait++) await Task.Delay(100);
        return owner.OwnedWindows.OfType<T>().Single();
    }

    [Fact]
    public Task The_playback_routes_show_and_drive_the_apps_player() => OnUiThread(async () =>
    {
        // MintAsync issues a device token directly, without the pairing dialog.
        var device = await _services.GetRequiredService<ITokenService>().MintAsync("phone", CancellationToken.None);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", device.RawToken);
        var player = _services.GetRequiredService<PlaybackControlsViewModel>();

        var response = await _http.PostAsJsonAsync("/api/v1/playback/commands", new HostPlaybackCommandDto("volume", Volume: 0.25));
        response.EnsureSuccessStatusCode();
        // The volume command sets the app's player to 0.25, compared to three decimals.
        Assert.Equal(0.25, player.Volume, 3);

        player.Volume = 0.5;
        var snapshot = await _http.GetFromJsonAsync<HostPlaybackSnapshotDto>("/api/v1/playback");
        // The other direction: a volume set on the player shows in the snapshot.
        Assert.Equal(0.5, snapshot!.Volume, 3);
    });

    /// <summary>A UI thread that is busy waiting: what is posted to it does not run.</summary>
    private sealed class WaitingUiThread : SynchronizationContext
    {
        /// <summary>
        /// Every Post is discarded: it is neither run nor queued.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    public async Task DisposeAsync()
    {
        await OnUiThread(async () =>
        {
            _http.Dispose();
            await _services.DisposeAsync();
        });
        await HeadlessApp.DeleteFolderAsync(_root);
    }
}
