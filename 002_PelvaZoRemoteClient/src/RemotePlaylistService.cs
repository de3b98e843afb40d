/*
 * Implements the playlist service as calls to a remote server, converting contract DTOs into
 * domain models. Most methods forward directly to a RemoteClient endpoint, wrapping their
 * arguments in request DTOs. Reads map results through MapSummary, MapDetail and MapPlaylistTrack,
 * and the optional stream URI builder is handed to RemoteTrackMapper for every track. Null server
 * replies become null, an empty list or zero on reads, and an exception on creation.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

public sealed class RemotePlaylistService : IPlaylistService
{
    private readonly RemoteClient _client;
    /// <summary>
    /// Optional; when absent, null is passed through unchanged to the track mapper.
    /// </summary>
    private readonly Func<int, Uri>? _streamUriBuilder;

    public RemotePlaylistService(RemoteClient client, Func<int, Uri>? streamUriBuilder = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _streamUriBuilder = streamUriBuilder;
    }

    /// <summary>
    /// Pages through the server 500 playlists at a time starting at page 1. For example, 1,200
    /// playlists with TotalPages 3 take three requests.
    /// </summary>
    public async Task<List<Playlist>> GetAllPlaylistsAsync(CancellationToken cancellationToken = default)
    {
        var playlists = new List<Playlist>();
        var pageNumber = 1;
        while (true)
        {
            var page = await _client.GetPlaylistsAsync(pageNumber, 500, cancellationToken).ConfigureAwait(false);
            // A null page ends paging and returns whatever has been collected so far.
            if (page is null)
                return playlists;

            playlists.AddRange(page.Items.Select(MapSummary));
            // Also stops after the first page when TotalPages is 0, so an empty result cannot
            // loop.
            if (pageNumber >= page.TotalPages)
                return playlists;

            pageNumber++;
        }
    }

    public async Task<Playlist?> GetPlaylistByIdAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        var detail = await _client.GetPlaylistAsync(playlistId, cancellationToken).ConfigureAwait(false);
        return detail is null ? null : MapDetail(detail);
    }

    /// <summary>
    /// Fetches the same full detail as GetPlaylistByIdAsync but keeps only its tracks; an unknown
    /// playlist yields an empty list.
    /// </summary>
    public async Task<List<PlaylistTrack>> GetPlaylistTracksAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        var detail = await _client.GetPlaylistAsync(playlistId, cancellationToken).ConfigureAwait(false);
        return detail is null ? [] : detail.Tracks.Select(t => MapPlaylistTrack(playlistId, t)).ToList();
    }

    public async Task<Playlist> CreatePlaylistAsync(string name, string? description = null, CancellationToken cancellationToken = default)
    {
        var dto = await _client.CreatePlaylistAsync(new CreatePlaylistDto(name, description), cancellationToken).ConfigureAwait(false);
        // The created playlist is mapped as a summary, so it has no Tracks list.
        return dto is null ? throw new InvalidOperationException("Server did not return the created playlist.") : MapSummary(dto);
    }

    public Task DeletePlaylistAsync(int playlistId, CancellationToken cancellationToken = default)
        => _client.DeletePlaylistAsync(playlistId, cancellationToken);

    public Task RenamePlaylistAsync(int playlistId, string name, string? description = null, CancellationToken cancellationToken = default)
        => _client.UpdatePlaylistAsync(playlistId, new UpdatePlaylistDto(name, description), cancellationToken);

    /// <summary>
    /// Sends null for the name, and replaces a null description with an empty string.
    /// </summary>
    public Task UpdateDescriptionAsync(int playlistId, string description, CancellationToken cancellationToken = default)
        => _client.UpdatePlaylistAsync(playlistId, new UpdatePlaylistDto(null, description ?? string.Empty), cancellationToken);

    /// <summary>
    /// A single track goes through the batch endpoint as a one-element array.
    /// </summary>
    public Task AddTrackAsync(int playlistId, int trackId, CancellationToken cancellationToken = default)
        => _client.AddPlaylistTracksAsync(playlistId, new AddPlaylistTracksDto([trackId]), cancellationToken);

    /// <summary>
    /// Materializes trackIds once, so a lazy sequence is enumerated only when the request is built.
    /// </summary>
    public Task AddTracksAsync(int playlistId, IEnumerable<int> trackIds, CancellationToken cancellationToken = default)
        => _client.AddPlaylistTracksAsync(playlistId, new AddPlaylistTracksDto(trackIds.ToArray()), cancellationToken);

    public Task RemoveTrackAsync(int playlistId, int trackId, CancellationToken cancellationToken = default)
        => _client.RemovePlaylistTrackAsync(playlistId, trackId, cancellationToken);

    public Task RemoveTracksAsync(int playlistId, IReadOnlyCollection<int> trackIds, CancellationToken cancellationToken = default)
        => _client.RemovePlaylistTracksAsync(playlistId, new PlaylistTrackBatchDto(trackIds.ToArray()), cancellationToken);

    public Task MoveTrackAsync(int playlistId, int trackId, int newPosition, CancellationToken cancellationToken = default)
        => _client.MovePlaylistTrackAsync(playlistId, trackId, new MovePlaylistTrackDto(newPosition), cancellationToken);

    /// <summary>
    /// direction is passed to the server as given; its meaning is decided there.
    /// </summary>
    public Task MoveTracksAsync(int playlistId, IReadOnlyCollection<int> trackIds, int direction, CancellationToken cancellationToken = default)
        => _client.MovePlaylistTracksAsync(playlistId, new MovePlaylistTracksDto(trackIds.ToArray(), direction), cancellationToken);

    public async Task<List<PlaylistGenerationHistory>> GetGenerationHistoryAsync(
        int playlistId,
        int limit = 5,
        CancellationToken cancellationToken = default)
    {
        // A null reply becomes an empty list rather than null.
        var items = await _client.GetPlaylistGenerationHistoryAsync(playlistId, limit, cancellationToken).ConfigureAwait(false);
        return items?.Select(item => new PlaylistGenerationHistory
        {
            Id = item.Id,
            PlaylistId = item.PlaylistId,
            GeneratedAt = item.GeneratedAt,
            ConfigSnapshot = item.ConfigSnapshot,
            TrackCount = item.TrackCount,
            AvgSimilarityScore = item.AvgSimilarityScore,
            MinSimilarityScore = item.MinSimilarityScore,
            MaxSimilarityScore = item.MaxSimilarityScore,
            GenerationDurationMs = item.GenerationDurationMs,
            AiCurationStatus = item.AiCurationStatus,
            AiCurationProviderName = item.AiCurationProviderName,
            AiGeneratedDescription = item.AiGeneratedDescription,
            AiGeneratedCurationHintsJson = item.AiGeneratedCurationHintsJson,
            AiCurationMessage = item.AiCurationMessage,
        }).ToList() ?? [];
    }

    public async Task<int> GetExcludedTrackCountAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        var response = await _client.GetPlaylistExcludedTrackCountAsync(playlistId, cancellationToken).ConfigureAwait(false);
        // A missing reply counts as zero excluded tracks.
        return response?.Count ?? 0;
    }

    /// <summary>
    /// Does nothing and sends no request, so playback position is not stored for remote playlists.
    /// </summary>
    public Task SavePlaybackPositionAsync(int playlistId, int trackIndex, int positionMs, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task PromoteGeneratedDescriptionAsync(int playlistId, CancellationToken cancellationToken = default)
        => _client.PromotePlaylistCurationAsync(playlistId, cancellationToken);

    public Task ClearGeneratedCurationAsync(int playlistId, CancellationToken cancellationToken = default)
        => _client.ClearPlaylistCurationAsync(playlistId, cancellationToken);

    public Task ClearExcludedTracksAsync(int playlistId, CancellationToken cancellationToken = default)
        => _client.ClearPlaylistExcludedTracksAsync(playlistId, cancellationToken);

    /// <summary>
    /// SummaryTrackCount takes the server's count, letting list views show sizes without loading
    /// tracks.
    /// </summary>
    private static Playlist MapSummary(PlaylistDto d) => new()
    {
        Id = d.Id, Name = d.Name, Description = d.Description, PlaylistType = d.PlaylistType,
        PlayCount = d.PlayCount, CreatedAt = d.CreatedAt, UpdatedAt = d.UpdatedAt,
        LastPlayedAt = d.LastPlayedAt, ThumbnailTrackId = d.ThumbnailTrackId, SummaryTrackCount = d.TrackCount,
    };

    private Playlist MapDetail(PlaylistDetailDto d)
    {
        var playlist = MapSummary(d.Playlist);
        // Each track takes the parent playlist's id from d.Playlist, since the track DTO does not
        // supply it here.
        playlist.Tracks = d.Tracks.Select(t => MapPlaylistTrack(d.Playlist.Id, t)).ToList();
        return playlist;
    }

    /// <summary>
    /// Id is the playlist entry's own id, while TrackId comes from the nested track, so the two can
    /// differ.
    /// </summary>
    private PlaylistTrack MapPlaylistTrack(int playlistId, PlaylistTrackDto t) => new()
    {
        Id = t.Id,
        PlaylistId = playlistId,
        TrackId = t.Track.Id,
        Position = t.Position,
        Track = RemoteTrackMapper.ToDomain(t.Track, _streamUriBuilder),
    };
}
