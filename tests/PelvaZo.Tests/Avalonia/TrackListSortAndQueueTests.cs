/*
 * Drives the main window headlessly on the UI thread to check two things: the sort picker's label
 * and the track order agree, both at start and after a new sort is picked, and "Show in Library"
 * from the queue clears an active search and selects the queued track. InitializeAsync seeds three
 * tracks whose titles and durations give different orders under title ascending and duration
 * descending. It then shows the window and waits for the library view model to list all three
 * before any test runs.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>The main window's track list: the sort picker's order, and the queue panel's "Show in Library".</summary>
[Collection(nameof(HeadlessApp))]
public sealed class TrackListSortAndQueueTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();
    private MainWindow _window = null!;
    private LibraryViewModel _library = null!;

    public Task InitializeAsync() => OnUiThread(async () =>
    {
        await _app.StartAsync();
        await _app.AddTracksAsync(
            new Track { Title = "Amber", DurationMs = 20_000 },
            new Track { Title = "Birch", DurationMs = 90_000 },
            new Track { Title = "Cedar", DurationMs = 45_000 });
        _window = _app.Services.GetRequiredService<MainWindow>();
        _window.Show();
        _library = _app.Services.GetRequiredService<LibraryViewModel>();
        // Loading is asynchronous, so setup waits until the view model holds all three seeded
        // tracks; a timeout fails setup rather than a test.
        Assert.True(await WaitForAsync(() => _library.Tracks.Count == 3));
    });

    /// <summary>
    /// The titles are read fresh on each access, so a polling wait sees the current order.
    /// </summary>
    private string[] Titles => _library.Tracks.Select(t => t.Title).ToArray();

    [Fact]
    public Task The_list_runs_in_the_direction_the_sort_picker_shows_at_start_and_after_a_pick() => OnUiThread(async () =>
    {
        Assert.Equal("Sort: Title ↑", _library.SelectedSortOptionItem?.Label);
        Assert.Equal(["Amber", "Birch", "Cedar"], Titles);

        _library.SelectedSortOptionItem = _library.AvailableSortOptions.Single(o => o.Label == "Sort: Duration ↓");
        // Durations of 90 s, 45 s and 20 s give Birch, Cedar, Amber when the longest comes first;
        // if the wait times out, the message prints the actual order.
        Assert.True(await WaitForAsync(() => Titles.SequenceEqual(["Birch", "Cedar", "Amber"])), string.Join(",", Titles));
    });

    [Fact]
    public Task Show_in_Library_on_a_queued_track_shows_it_selected_in_the_unfiltered_list() => OnUiThread(async () =>
    {
        var cedar = _library.Tracks.Single(t => t.Title == "Cedar");
        // The search narrows the list to Amber, so Cedar is hidden before it is shown from the
        // queue; the count of three at the end shows the filter was cleared.
        _library.SearchText = "Amber";
        Assert.True(await WaitForAsync(() => _library.Tracks.Count == 1));
        await _app.Services.GetRequiredService<IQueueService>().AddTrackAsync(cedar.Id);
        var queue = _app.Services.GetRequiredService<QueueViewModel>();
        // The queue view model is loaded after the track is added, so Items holds exactly the one
        // Cedar entry that Single expects.
        await queue.LoadAsync();

        queue.ShowInLibraryCommand.Execute(queue.Items.OfType<QueueItemViewModel>().Single().Id);
        Assert.True(await WaitForAsync(() => _library.SelectedTrack?.Id == cedar.Id));
        Assert.Equal(3, _library.Tracks.Count);
    });

    public async Task DisposeAsync()
    {
        // The window is closed on the UI thread; the app is then disposed outside it.
        await OnUiThread(() => { _window.Close(); return Task.CompletedTask; });
        await _app.DisposeAsync();
    }
}
