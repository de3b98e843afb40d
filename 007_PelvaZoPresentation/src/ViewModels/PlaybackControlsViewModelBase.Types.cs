/*
 * Nested types that carry playback state between steps of the playback controls view model. A
 * built navigation context travels with its generation and revision numbers and with lookups of
 * rows and snapshots keyed by string. The track-change and track-load objects keep their inputs
 * fixed, while their flags and held values are set after construction. SettleOnExit ties a call to
 * SettlePlaybackAsync to the end of an await using scope.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelvaZo.Presentation.ViewModels;

public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
    where TTrack : class, IPlaybackTrackRow
    where TNowPlaying : NowPlayingViewModelBase
{
    protected enum PlaybackContextMode
    {
        None,
        Library,
        Queue,
        Playlist,
    }

    protected sealed record ContextBuildResult(
        long Generation,
        long NavigationRevision,
        PlaybackNavigationContext Context,
        IReadOnlyDictionary<string, TTrack> Rows,
        IReadOnlyDictionary<string, PlaybackTrackSnapshot> Snapshots);

    protected sealed class DecisionApplication(
        Guid token,
        TTrack outgoing,
        DateTime startedAt,
        int? playlistId,
        int? queueItemId,
        TimeSpan previousPosition,
        TimeSpan previousDuration)
    {
        public Guid Token { get; } = token;
        public TTrack Outgoing { get; } = outgoing;
        public DateTime StartedAt { get; } = startedAt;
        public int? PlaylistId { get; } = playlistId;
        public int? QueueItemId { get; } = queueItemId;
        public TimeSpan PreviousPosition { get; } = previousPosition;
        public TimeSpan PreviousDuration { get; } = previousDuration;
        /// <summary>
        /// Read from the clock in UTC when the object is constructed, unlike StartedAt, which the
        /// caller passes in.
        /// </summary>
        public DateTime IncomingStartedAt { get; } = DateTime.UtcNow;
        public TTrack? Incoming { get; set; }
        /// <summary>
        /// The status flags all start false and are set after construction.
        /// </summary>
        public bool Finalized { get; set; }
        public bool Presented { get; set; }
        public bool AudioStarted { get; set; }
        public bool StartRecorded { get; set; }
        public bool Acknowledged { get; set; }
        public bool ReconciliationReported { get; set; }
    }

    /// <summary>
    /// Disposal wraps the task from SettlePlaybackAsync in a ValueTask, so settling runs however
    /// the await using scope is left, including by an exception.
    /// </summary>
    protected readonly struct SettleOnExit(PlaybackControlsViewModelBase<TTrack, TNowPlaying> player) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => new(player.SettlePlaybackAsync());
    }

    protected sealed class TrackLoad(int trackId, bool onTheBar, TimeSpan trackDuration)
    {
        public int TrackId { get; } = trackId;
        public TimeSpan TrackDuration { get; } = trackDuration;
        public bool Started { get; set; }
        public TimeSpan StartAt { get; set; }
        public bool OnTheBar { get; } = onTheBar;
        /// <summary>
        /// A null value means nothing is held, which keeps it distinct from a held false play state
        /// or a held zero seek position.
        /// </summary>
        public bool? HeldPlay { get; set; }
        public TimeSpan? HeldSeek { get; set; }
    }
}
