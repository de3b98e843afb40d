/*
 * Sends each play event for a track to the server through RemoteClient.PostPlayEventAsync, keeping
 * the track id separate from the event body.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Records play events for a remote session against the host's statistics store.
/// </summary>
public sealed class RemotePlayEventService : IPlayEventService
{
    /// <summary>
    /// The client is stored without a null check. RecordAsync puts every argument except trackId
    /// into PlayEventDto, moving playlistId to the last position.
    /// </summary>
    public RemotePlayEventService(RemoteClient client)
    {
        _client = client;
    }

    /// <inheritdoc />
    public Task RecordAsync(
        int trackId,
        int? playlistId,
        DateTime playedAtUtc,
        int playDurationMs,
        bool wasCompleted,
        bool wasSkipped,
        bool isFinal,
        CancellationToken cancellationToken = default)
        => _client.PostPlayEventAsync(
            trackId,
            new PlayEventDto(
                playedAtUtc,
                playDurationMs,
                wasCompleted,
                wasSkipped,
                isFinal,
                playlistId),
            cancellationToken);

    private RemoteClient _client;
}
