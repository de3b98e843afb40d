using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class PlaybackControlsViewModel : PlaybackControlsViewModelBase<TrackViewModel, NowPlayingViewModel>
{
    private readonly ILogger _logger = NullLogger.Instance;

    public PlaybackControlsViewModel(
        IAudioPlayer audioPlayer,
        NowPlayingViewModel nowPlaying,
        IPlaylistSessionService sessionService,
        IQueueService queueService,
        IPlaybackStateService stateService,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        INotificationService notifications,
        ITrackFavoriteService trackFavoriteService,
        ITrackRatingService trackRatingService,
        IPlayEventService playEventService,
        ILibraryBrowseService libraryBrowseService,
        IServiceProvider? services = null)
        : base(audioPlayer, nowPlaying, sessionService, queueService, stateService, contextFactory, notifications,
            trackFavoriteService, trackRatingService, playEventService, libraryBrowseService, services)
    {
        _logger = services?.GetService<ILogger<PlaybackControlsViewModel>>() ?? (ILogger)NullLogger.Instance;
    }

    /// <summary>Raised with the track id when a new local track becomes the playing one.</summary>
    public event EventHandler<int>? ActiveTrackChanged;

    protected override void OnLocalPlayingTrackChanged(int? trackId)
    {
        if (trackId is int id)
            ActiveTrackChanged?.Invoke(this, id);
    }

    protected override TrackViewModel CreateTrackViewModel(Track track) => new(track);

    protected override void UpdateNowPlaying(TrackViewModel track) => _nowPlaying.Update(track);

    protected override void PostToUiThread(Action action) => Dispatcher.UIThread.InvokeAsync(action);

    protected override void PostToUiThread(Func<Task> action) => Dispatcher.UIThread.InvokeAsync(action);

    protected override void LogWarning(Exception ex, string message) => _logger.LogWarning(ex, message);

    /// <summary>A double-click on the current queue item while it loads holds play.</summary>
    protected override bool RechosenItemHoldsPlay => true;

    /// <summary>
    /// A missing duration becomes zero.
    /// </summary>
    protected override PlaybackTrackSnapshot Snapshot(TrackViewModel track) => new(track.Id, track.Title, track.Artist, track.Album,
        track.AlbumArtist, track.TrackNumber,
        TimeSpan.FromMilliseconds(track.DurationMs ?? 0));

    /// <summary>The host's server name and whether it offers host playback, from its last info reply.</summary>
    private string? _hostServerName;
    private bool _hostSupportsPlayback;

    /// <summary>Applies a host snapshot that the refresh accepted for the current connection.</summary>
    private void ApplyAcceptedHostPlaybackSnapshot(HostPlaybackSnapshotDto snapshot) => _ = ApplyHostSnapshotAsync(snapshot);

    /// <summary>Raised with a track's stored play counters after they were read again.</summary>
    public event Action<TrackPlaybackStats>? TrackStatsUpdated;

    /// <summary>
    /// Reads the track's play counters back from the database after a play was recorded, puts them
    /// on the row and tells the library; a failed read leaves the row as it was.
    /// </summary>
    private async Task RefreshTrackStatsAsync(TrackViewModel track)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var stored = await ctx.Tracks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == track.Id);
            if (stored is null)
                return;
            var stats = TrackPlaybackStats.FromTrack(stored);
            track.UpdateStats(stats);
            TrackStatsUpdated?.Invoke(stats);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the play counters of track {TrackId} failed.", track.Id);
        }
    }
}
