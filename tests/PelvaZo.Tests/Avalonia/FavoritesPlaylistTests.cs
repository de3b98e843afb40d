/*
 * Checks that the Favorites playlist follows favourite flags set both before and after the app's
 * start. HeadlessApp.StartAsync only composes and migrates, so the test seeds a favourite and then
 * calls AppComposition.StartAsync itself.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.Tests.Avalonia;

/// <summary>The Favorites playlist follows the tracks marked favourite, from the app's start on.</summary>
[Collection(nameof(HeadlessApp))]
public sealed class FavoritesPlaylistTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();

    public Task InitializeAsync() => HeadlessApp.OnUiThread(_app.StartAsync);

    [Fact]
    public Task Favourites_marked_before_and_after_the_start_fill_the_favorites_playlist_and_its_row() => HeadlessApp.OnUiThread(async () =>
    {
        var tracks = await _app.AddTracksAsync(new Track { Title = "Ice Field", IsFavorite = true }, new Track { Title = "Granite" });
        // Started after the seed, so "Ice Field" is already a favourite when the app's work
        // begins; the first wait checks that the start counted it.
        await AppComposition.StartAsync(_app.Services);
        var playlists = _app.Services.GetRequiredService<PlaylistsViewModel>();
        Assert.True(await HeadlessApp.WaitForAsync(() => playlists.FavoritesTrackCount == 1));

        // tracks[1] is "Granite", which is not a favourite until this toggle; the count reaching 2
        // shows that a change made after the start is picked up.
        await _app.Services.GetRequiredService<ITrackFavoriteService>().ToggleFavoriteAsync(tracks[1].Id);

        Assert.True(await HeadlessApp.WaitForAsync(() => playlists.FavoritesTrackCount == 2));
        var favorites = await _app.Services.GetRequiredService<IFavoritesPlaylistService>().GetOrCreateFavoritesPlaylistAsync();
        var entries = await _app.Services.GetRequiredService<IPlaylistService>().GetPlaylistTracksAsync(favorites.Id);
        Assert.Equal(["Granite", "Ice Field"], entries.OrderBy(e => e.Position).Select(e => e.Track.Title));
    });

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
