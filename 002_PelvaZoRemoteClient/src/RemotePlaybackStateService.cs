using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Implements <see cref="IPlaybackStateService"/> for a remote session. The server's session
/// is the source of truth: loading a state reads the server session and saving sends the
/// state to the server through a checkpoint coalescer. Saves that change the track, queue
/// item, pause state, shuffle or repeat mode are flushed immediately; other saves are
/// coalesced.
/// </summary>
public sealed class RemotePlaybackStateService : IPlaybackStateService, IAsyncDisposable
{
    private readonly RemoteClient _client;
    private readonly SessionCheckpointCoalescer _coalescer;
    private SessionStateUpdateDto? _last;
    /// <summary>
    /// Guards _last so concurrent saves each compare against a consistent previous state.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="checkpointInterval">
    /// Optional coalesce window for high-frequency checkpoint sends. Saves that change a
    /// discrete field still write before <see cref="SaveStateAsync"/> returns.
    /// </param>
    /// <param name="timeProvider">
    /// Clock used by the coalescer's timer.
    /// </param>
    public RemotePlaybackStateService(
        RemoteClient client,
        TimeSpan? checkpointInterval = null,
        TimeProvider? timeProvider = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // Every checkpoint, whether coalesced or flushed, ends up as a PUT of the session state.
        _coalescer = new SessionCheckpointCoalescer(
            (dto, ct) => _client.PutSessionStateAsync(dto, ct),
            checkpointInterval,
            timeProvider);
    }

    public async Task<PlaybackState?> LoadStateAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await _client.GetSessionAsync(cancellationToken).ConfigureAwait(false);
        var cursor = snapshot?.Cursor;
        if (cursor is null)
        {
            // No cursor means the server holds no session to restore; the caller starts fresh.
            return null;
        }

        // Restore as paused regardless of the server's stored value: the host controls
        // authoritative play state, so a freshly attached client should always start
        // paused — auto-resuming on attach would emit unexpected `play` commands.
        return new PlaybackState
        {
            Id = 1,
            CurrentTrackId = cursor.CurrentTrackId,
            CurrentQueueItemId = cursor.CurrentQueueItemId,
            CurrentPositionMs = cursor.PositionMs,
            IsPaused = true,
            ShuffleEnabled = cursor.ShuffleEnabled,
            RepeatMode = string.IsNullOrWhiteSpace(cursor.RepeatMode) ? "off" : cursor.RepeatMode,
            Volume = cursor.Volume,
            LastUpdatedAt = snapshot!.UpdatedAt ?? default,
            OwnerDeviceTokenId = snapshot.Owner?.DeviceTokenId,
            OwnerDeviceName = snapshot.Owner?.DeviceName
        };
    }

    public async Task SaveStateAsync(PlaybackState state, CancellationToken cancellationToken = default)
    {
        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        var dto = new SessionStateUpdateDto(
            state.CurrentTrackId,
            state.CurrentQueueItemId,
            state.CurrentPositionMs,
            state.IsPaused,
            state.ShuffleEnabled,
            string.IsNullOrWhiteSpace(state.RepeatMode) ? "off" : state.RepeatMode,
            state.Volume);

        // Force-flush when the track, queue item, pause state, shuffle or repeat mode
        // changes; position- and volume-only updates drain within the coalesce window.
        bool priorityChange;
        lock (_gate)
        {
            // The first save after construction always flushes, since there is nothing to compare
            // against.
            priorityChange = _last is null
                || _last.CurrentTrackId != dto.CurrentTrackId
                || _last.CurrentQueueItemId != dto.CurrentQueueItemId
                || _last.IsPaused != dto.IsPaused
                || _last.ShuffleEnabled != dto.ShuffleEnabled
                || !string.Equals(_last.RepeatMode, dto.RepeatMode, StringComparison.OrdinalIgnoreCase);
            // Recorded before submitting, so the next save compares against what was just queued
            // even if the flush fails.
            _last = dto;
        }

        // Submitted before flushing so the flush drains this very state rather than an older one.
        _coalescer.Submit(dto);
        if (priorityChange)
        {
            await _coalescer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Drains any pending checkpoint.</summary>
    public Task FlushAsync(CancellationToken cancellationToken = default)
        => _coalescer.FlushAsync(cancellationToken);

    /// <summary>Releases the checkpoint coalescer.</summary>
    public ValueTask DisposeAsync() => _coalescer.DisposeAsync();
}
