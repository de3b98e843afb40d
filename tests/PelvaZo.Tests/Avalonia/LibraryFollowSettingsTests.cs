using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.UI.Avalonia.ViewModels;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The library-follow settings, which the shared library view model (Presentation) reads again
/// once Settings saved them; the WPF app hears their change as the Linux one, composed here, does.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class LibraryFollowSettingsTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();

    public Task InitializeAsync() => OnUiThread(_app.StartAsync);

    [Fact]
    public Task A_saved_always_reveal_setting_reveals_the_playing_track_once_the_library_reads_it() => OnUiThread(async () =>
    {
        var granite = (await _app.AddTracksAsync(new Track { Title = "Granite" }, new Track { Title = "Polar Dawn" }))[0];
        var library = _app.Services.GetRequiredService<LibraryViewModel>();
        library.StartLibraryFollow();
        library.SearchText = "Polar";
        Assert.True(await WaitForAsync(() => library.Tracks.Select(t => t.Title).SequenceEqual(["Polar Dawn"])));

        // Following is on but revealing off: the playing track outside the list stays out of it.
        _app.Services.GetRequiredService<PlaybackControlsViewModel>().CurrentPlayingTrackId = granite.Id;
        await Task.Delay(500);
        Assert.Equal("Polar", library.SearchText);

        await using (var db = await _app.Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
            if (prefs is null)
                db.UserPreferences.Add(prefs = new UserPreferences { Id = 1 });
            (prefs.TrackActiveSongInLibrary, prefs.AlwaysRevealPlayingSongInLibrary) = (true, true);
            await db.SaveChangesAsync();
        }
        await library.RefreshLibraryFollowPreferencesAsync();

        Assert.True(await WaitForAsync(() => library.Tracks.Any(t => t.Id == granite.Id)));
        Assert.Equal(string.Empty, library.SearchText);
    });

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
