/*
 * Hands playlist generation to the server with a single remote call. GenerateAsync reports a
 * starting message, awaits the request with the topUp flag, then reports completion as step 1 of
 * 1. There is no intermediate progress, and it returns the given playlist id rather than a count.
 */
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Remote.Client;

public sealed class RemotePlaylistGeneratorService : IPlaylistGeneratorService
{
    private readonly RemoteClient _client;

    public RemotePlaylistGeneratorService(RemoteClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<int> GenerateAsync(
        int playlistId,
        IProgress<PlaylistGenerationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool topUp = false)
    {
        progress?.Report(new PlaylistGenerationProgress("Generating playlist on server..."));
        await _client.GeneratePlaylistAsync(playlistId, topUp, cancellationToken).ConfigureAwait(false);
        // Only reached if the remote call did not throw, so a failed request leaves the start
        // message as the last report.
        progress?.Report(new PlaylistGenerationProgress("Playlist generated.", 1, 1));
        return playlistId;
    }
}
