// Stand-in for the Spotify connection: Spotify's sign-in and web API are an outside service that
// this machine cannot reach, so the connector is never connected. Authorizing fails with a
// message, there are no Spotify playlists, and imports and re-syncs report that nothing happened.
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace Spotify.Connector;

public sealed class UnconnectedSpotifyConnector : ISpotifyConnectorService
{
    private const string NotConnected = "Spotify is not connected.";

    public Task<bool> IsConnectedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

    public Task<SpotifyAuthResult> AuthorizeAsync(string clientId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new SpotifyAuthResult { Success = false, ErrorMessage = "Spotify sign-in is not available." });

    public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<string?> GetConnectedUserNameAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);

    public Task<List<SpotifyPlaylistInfo>> GetUserPlaylistsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new List<SpotifyPlaylistInfo>());

    public Task<SpotifyImportPreviewResult> PreviewPlaylistImportAsync(SpotifyPlaylistInfo playlist, SpotifyImportOptions options,
        IProgress<SpotifyImportProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(new SpotifyImportPreviewResult { Playlist = playlist, Options = options });

    public Task<SpotifyImportResult> CommitPlaylistImportAsync(SpotifyImportPreviewResult preview,
        IReadOnlyCollection<SpotifyTrackImportDecision>? decisions = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(SpotifyImportResult.Failed(NotConnected));

    public Task<SpotifyImportResult> ImportPlaylistAsync(SpotifyPlaylistInfo playlist, SpotifyImportOptions options,
        IProgress<SpotifyImportProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(SpotifyImportResult.Failed(NotConnected));

    public Task<SpotifyPlaylistResyncResult> ResyncPlaylistAsync(int playlistId, SpotifyImportOptions options,
        IProgress<SpotifyImportProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(new SpotifyPlaylistResyncResult { PlaylistId = playlistId, Changed = false, Message = NotConnected });
}
