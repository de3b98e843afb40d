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
        Assert.Equal(server.Ids.Keys.Order(), tracks.Select(t => t.Track.Title!).Order());
        Assert.Equal(Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected, app.GetRequiredService<IRemoteSession>().HubState);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _root.Delete(recursive: true);
    }
}
