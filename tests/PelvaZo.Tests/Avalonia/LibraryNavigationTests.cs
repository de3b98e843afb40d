/*
 * Checks that a mood pick and an artist pick narrow the library, and that going to the Tracks view
 * or clearing the artist chip undoes them. Each test gets its own HeadlessApp with three tracks.
 * Granite is by Basalt on Stone Age, with the mood Energetic. Polar Dawn and Ice Field are by
 * Aurora Lane on Northern Lights; Polar Dawn has the mood Calm and Ice Field has none.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.Tests.Avalonia;

/// <summary>Filters that a pick in one view sets, and what clears them.</summary>
[Collection(nameof(HeadlessApp))]
public sealed class LibraryNavigationTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();

    public Task InitializeAsync() => HeadlessApp.OnUiThread(async () =>
    {
        await _app.StartAsync();
        await _app.AddTracksAsync(
            new Track { Title = "Granite", Artist = "Basalt", Album = "Stone Age", Moods = [new TrackMood { Mood = "Energetic", Source = "Tags" }] },
            new Track { Title = "Polar Dawn", Artist = "Aurora Lane", Album = "Northern Lights", Moods = [new TrackMood { Mood = "Calm", Source = "Tags" }] },
            new Track { Title = "Ice Field", Artist = "Aurora Lane", Album = "Northern Lights" });
    });

    [Fact]
    public Task All_tracks_after_a_mood_pick_and_albums_after_clearing_the_artist_chip_show_everything() => HeadlessApp.OnUiThread(async () =>
    {
        var library = _app.Services.GetRequiredService<LibraryViewModel>();
        await library.NavigateToViewAsync(LibraryViewMode.Moods);
        // One state cycle of the Calm chip leaves only Polar Dawn, the only Calm track.
        library.MoodBrowse.MoodChips.Single(c => c.Value == "Calm").CycleStateCommand.Execute(null);
        Assert.True(await HeadlessApp.WaitForAsync(() => library.Tracks.Select(t => t.Title).SequenceEqual(["Polar Dawn"])));

        await library.NavigateToViewAsync(LibraryViewMode.Tracks);
        // Checked without waiting: the view change alone shows all three tracks again.
        Assert.Equal(3, library.Tracks.Count);

        await library.NavigateToViewAsync(LibraryViewMode.Artists);
        library.ArtistGrid.SelectArtistCommand.Execute(library.ArtistGrid.Artists.Single(a => a.Name == "Basalt"));
        // Basalt has one album, Stone Age; with the chip cleared, both albums show.
        Assert.True(await HeadlessApp.WaitForAsync(() => library.AlbumGrid.Albums.Count == 1));
        library.AlbumGrid.ClearArtistFilterCommand.Execute(null);
        Assert.True(await HeadlessApp.WaitForAsync(() => library.AlbumGrid.Albums.Count == 2));
        Assert.Equal("Albums", library.BreadcrumbText);
    });

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
