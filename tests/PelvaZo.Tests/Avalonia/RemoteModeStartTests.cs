/*
 * Checks the desktop's Remote mode from two sides. One test composes locally, saves a pairing and
 * sets the connection mode in the database, reads them back with ReadRemoteConnectionAsync, then
 * composes and starts a second provider that lists the server's tracks over a connected hub. The
 * other shows the Connect-to-remote dialog with a validator that waits until the test releases it.
 * The pairing text is edited while validation is still in flight, and the test checks that the
 * earlier success does not enable Save. Build composes against the temporary directory and shared
 * in-memory credentials, so both providers see the same storage.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using PelvaZo.Tests.Client;
using PelvaZo.Tests.RemoteServer.Library;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The desktop's start in Remote mode, as App does it after the Connect-to-remote dialog saved a
/// pairing and switched the mode: the composition root reads both and composes the remote client
/// against a running pelvazo-remote.
/// </summary>
[Collection(nameof(LibraryServer))]
public sealed class RemoteModeStartTests(LibraryServer server) : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-app-remote-");
    private readonly MemoryCredentials _credentials = new();

    /// <summary>
    /// A null pairing composes the local app, and a pairing composes the remote client; both use
    /// the same storage and credentials.
    /// </summary>
    private ServiceProvider Build(PairingBlob? remote)
    {
        var services = new ServiceCollection();
        AppComposition.Register(services, new AppStorageProfile("Test", _root.FullName, _root.FullName, string.Empty), remote);
        services.AddSingleton<IApiCredentialProvider>(_credentials);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task In_remote_mode_the_app_lists_the_servers_tracks()
    {
        PairingBlob? remote;
        // The local provider is disposed before the remote one is built, so the two do not share
        // the database at once.
        await using (var local = Build(null))
        {
            await AppComposition.MigrateDatabaseAsync(local);
            local.GetRequiredService<IRemoteConnectionStore>().Save(
                new PairingBlob(1, server.Http.BaseAddress!.ToString(), "vm", "desktop", server.Token, null));
            await using (var db = await local.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
            {
                (await db.UserPreferences.SingleAsync()).ConnectionMode = "Remote";
                await db.SaveChangesAsync();
            }
            remote = await AppComposition.ReadRemoteConnectionAsync(local);
        }

        await using var app = Build(remote);
        await AppComposition.StartAsync(app);

        var tracks = await app.GetRequiredService<ILibraryBrowseService>().SearchTracksAsync(null);
        // The listed titles must equal every title the server knows, no more and no fewer.
        Assert.Equal(server.Ids.Keys.Order(), tracks.Select(t => t.Track.Title!).Order());
        // Starting the app also connects the hub.
        Assert.Equal(Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected, app.GetRequiredService<IRemoteSession>().HubState);
    }

    [Fact]
    public Task A_test_that_ends_after_the_pairing_string_was_edited_does_not_enable_Save() => AppStartTests.Session.Dispatch(async () =>
    {
        await using var app = Build(null);
        await AppComposition.MigrateDatabaseAsync(app);
        var release = new TaskCompletionSource();
        var validator = new HeldValidator(release.Task);
        var dialog = new ConnectRemoteDialog(app.GetRequiredService<IRemoteConnectionStore>(), app.GetRequiredService<IPinnedCertStore>(),
            app.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>(), null, validator);
        dialog.Show();
        var pairing = new PairingBlob(1, server.Http.BaseAddress!.ToString(), "vm", "desktop", server.Token, null);

        dialog.BlobBox.Text = pairing.Encode();
        Dispatcher.UIThread.RunJobs();
        // Raises the Click routed event, as a user click would, which starts validation of the
        // pairing that is in the box at that moment.
        dialog.TestButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The box is changed to a pairing with a wrong token before validation has finished.
        dialog.BlobBox.Text = (pairing with { Token = "not-the-token" }).Encode();
        Dispatcher.UIThread.RunJobs();
        release.SetResult();
        // The held validation succeeds for the original pairing.
        Assert.True((await validator.Checked!).IsSuccess);
        Dispatcher.UIThread.RunJobs();

        // The success is for text that has since been edited, so Save stays disabled.
        Assert.False(dialog.SaveButton.IsEnabled);
        dialog.Close();
        return true;
    }, CancellationToken.None);

    /// <summary>The app's validator, asked only once the test releases it.</summary>
    private sealed class HeldValidator(Task released) : IRemoteConnectionValidator
    {
        /// <summary>
        /// Null until the dialog calls ValidateAsync; it then holds the task for that call.
        /// </summary>
        public Task<RemoteConnectionValidationResult>? Checked { get; private set; }

        /// <summary>
        /// Waits for the release task to finish, then runs the app's real validator and unwraps the
        /// nested task, so the dialog's call stays pending until the test calls SetResult.
        /// </summary>
        public Task<RemoteConnectionValidationResult> ValidateAsync(PairingBlob pairing, CancellationToken cancellationToken = default) =>
            Checked = released.ContinueWith(_ => new RemoteConnectionValidator().ValidateAsync(pairing, cancellationToken)).Unwrap();
    }

    public void Dispose()
    {
        SqlitePool.Clear(Path.Combine(_root.FullName, "pelvazo.db"));
        _root.Delete(recursive: true);
    }
}
