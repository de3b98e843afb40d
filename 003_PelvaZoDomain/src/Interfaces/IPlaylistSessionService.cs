using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Shuffle/repeat continuity for playback entrypoints. Owns
/// persistent playlist playback session state — current played-track
/// history, the next track to play, and resetting the session.
/// </summary>
public interface IPlaylistSessionService
{
    /// <summary>
    /// Get or lazily create the single active persistent playlist playback
    /// session for <paramref name="playlistId"/>. Used by
    /// <see cref="RecordTrackPlayedAsync"/>                / <see cref="GetNextTrackIdAsync"/> and any caller that wants a
    /// stable session record independent of UI.
    /// </summary>
    Task<PlaylistSession> GetOrCreateActiveSessionAsync(
        int playlistId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Idempotently record that <paramref name="trackId"/> was played
    /// under <paramref name="sessionId"/>. Safe to call multiple times
    /// for the same (session, track) pair -- the unique constraint on
    /// the playback-history table catches the duplicate and the call
    /// returns without inserting.
    ///
    /// In shuffle mode a played track is not replayed until every track
    /// has been played once for the active session, at which point the
    /// played-history is cleared and a fresh full shuffle begins.
    /// </summary>
    Task RecordTrackPlayedAsync(
        int sessionId,
        int trackId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve the next playable track id after <paramref name="currentTrackId"/>
    /// inside <paramref name="playlistId"/>, taking the supplied shuffle
    /// and repeat settings into account. Deterministic and repeatable
    /// while the session and played-history are unchanged: in-flight
    /// candidates are resolved in canonical playlist position order, not
    /// insertion order into the result set.
    ///
    /// Returns null when:
    /// * the playlist has no members,
    /// * currentTrackId is not a member of the playlist and there is
    ///   no next position to fall back to,
    /// * repeat mode is RepeatMode.RepeatOff and the tail has been
    ///   traversed.
    /// </summary>
    Task<int?> GetNextTrackIdAsync(
        int playlistId,
        int currentTrackId,
        bool shuffle,
        RepeatMode repeatMode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// End any active session, wipe its played-history, and create a
    /// fresh session. Used by the UI when the user explicitly resets
    /// playback or when the playlist contents change in ways the played
    /// history can no longer represent.
    /// </summary>
    Task<PlaylistSession> ResetSessionAsync(
        int playlistId,
        bool shuffle,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// True if <paramref name="trackId"/> has already been played under
    /// <paramref name="sessionId"/>. Used by the UI auto-advance path
    /// to prime its own shuffle bag from persistent state at startup.
    /// </summary>
    Task<bool> IsTrackPlayedInSessionAsync(
        int sessionId,
        int trackId,
        CancellationToken cancellationToken = default);
}
