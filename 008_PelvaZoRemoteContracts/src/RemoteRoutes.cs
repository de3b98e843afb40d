#region snippet_RemoteRoutes
namespace PelvaZo.Remote.Contracts;

/// <summary>
/// The stable remote-control HTTP route templates, relative to the service base
/// URL (<see cref="ApiVersion.Prefix"/>). Every route except
/// <see cref="Health"/> and <see cref="Info"/> requires the session bearer token.
/// </summary>
public static class RemoteRoutes
{
    /// <summary>GET — the current playback snapshot.</summary>
    public const string Playback = $"{ApiVersion.Prefix}/playback";

    /// <summary>POST — a playback command.</summary>
    public const string PlaybackCommands = $"{ApiVersion.Prefix}/playback/commands";

    /// <summary>GET — unauthenticated reachability probe.</summary>
    public const string Health = $"{ApiVersion.Prefix}/health";

    /// <summary>GET — unauthenticated product/API metadata.</summary>
    public const string Info = $"{ApiVersion.Prefix}/info";

    /// <summary>GET — the authenticated device identity.</summary>
    public const string Me = $"{ApiVersion.Prefix}/me";

    /// <summary>GET — redacted diagnostic bundle.</summary>
    public const string Diag = $"{ApiVersion.Prefix}/diag";

    /// <summary>GET — searchable library track page.</summary>
    public const string Tracks = $"{ApiVersion.Prefix}/tracks";

    /// <summary>GET — one track's metadata.</summary>
    public const string TrackById = $"{ApiVersion.Prefix}/tracks/{{id}}";

    /// <summary>GET/HEAD — streaming endpoint (range bytes or transcoded MP3 at <c>?quality=</c>).</summary>
    public const string TrackStream = $"{ApiVersion.Prefix}/tracks/{{id}}/stream";

    /// <summary>GET — advertised per-track stream metadata.</summary>
    public const string TrackStreamInfo = $"{ApiVersion.Prefix}/tracks/{{id}}/stream-info";

    /// <summary>GET — one track's PNG cover art (falls back to the album cover; 404 when neither has one).</summary>
    public const string TrackArtwork = $"{ApiVersion.Prefix}/tracks/{{id}}/artwork";

    /// <summary>GET/POST — one track's listening events. Both are
    /// idempotent under a retried event id.</summary>
    public const string TrackPlays = $"{ApiVersion.Prefix}/tracks/{{id}}/plays";

    /// <summary>GET — one track's media/tag metadata plus per-step lookup
    /// status.</summary>
    public const string TrackDetails = $"{ApiVersion.Prefix}/tracks/{{id}}/details";

    /// <summary>GET — all library albums.</summary>
    public const string Albums = $"{ApiVersion.Prefix}/albums";

    /// <summary>GET — one album's cover art (PNG; 404 if absent).</summary>
    public const string AlbumArtwork = $"{ApiVersion.Prefix}/albums/{{id}}/artwork";

    /// <summary>GET — all library artists.</summary>
    public const string Artists = $"{ApiVersion.Prefix}/artists";

    /// <summary>GET — one artist's detail facts, 404 when unknown (distinct from the tracks path below).</summary>
    public const string ArtistByName = $"{ApiVersion.Prefix}/artists/{{name}}";

    /// <summary>GET — tracks for the named artist.</summary>
    public const string ArtistTracks = $"{ApiVersion.Prefix}/artists/{{name}}/tracks";

    /// <summary>GET — the artist's thumbnail PNG (404 when absent).</summary>
    public const string ArtistThumbnail = $"{ApiVersion.Prefix}/artists/{{name}}/thumbnail";

    /// <summary>GET — one album's detail facts, 404 when unknown (distinct from the tracks path below).</summary>
    public const string AlbumById = $"{ApiVersion.Prefix}/albums/{{id}}";

    /// <summary>GET — tracks for the album.</summary>
    public const string AlbumTracks = $"{ApiVersion.Prefix}/albums/{{id}}/tracks";

    /// <summary>GET — the album's thumbnail PNG (404 when absent).</summary>
    public const string AlbumThumbnail = $"{ApiVersion.Prefix}/albums/{{id}}/thumbnail";

    /// <summary>GET — library tracks similar to a seed track.</summary>
    public const string TrackSimilar = $"{ApiVersion.Prefix}/tracks/{{id}}/similar";

    /// <summary>GET — search library tracks by query, typed filters, and date range.</summary>
    public const string TrackSearch = $"{ApiVersion.Prefix}/library/tracks/search";

    /// <summary>GET — browse library artists with track counts.</summary>
    public const string BrowseArtists = $"{ApiVersion.Prefix}/library/artists";

    /// <summary>GET — browse library albums with track counts.</summary>
    public const string BrowseAlbums = $"{ApiVersion.Prefix}/library/albums";

    /// <summary>GET — two-level genre facets.</summary>
    public const string GenreFacets = $"{ApiVersion.Prefix}/library/facets/genres";

    /// <summary>GET — two-level mood facets.</summary>
    public const string MoodFacets = $"{ApiVersion.Prefix}/library/facets/moods";

    /// <summary>GET — synthetic library track-count facets.</summary>
    public const string TrackFacets = $"{ApiVersion.Prefix}/library/facets/tracks";

    /// <summary>GET — cross-filtered browse values for a dimension.</summary>
    public const string AvailableValues = $"{ApiVersion.Prefix}/library/values/{{dimension}}";

    /// <summary>GET — one level of the library-folder tree.</summary>
    public const string FolderTree = $"{ApiVersion.Prefix}/library/folders";

    /// <summary>GET — tracks within a library folder.</summary>
    public const string FolderTracks = $"{ApiVersion.Prefix}/library/folders/tracks";

    /// <summary>GET/PUT — one folder's excluded subfolders.</summary>
    public const string FolderExclusions = $"{ApiVersion.Prefix}/library/folders/{{libraryFolderId}}/exclusions";

    /// <summary>GET — tracks matching a genre value.</summary>
    public const string GenreTracks = $"{ApiVersion.Prefix}/library/genres/{{value}}/tracks";

    /// <summary>GET — tracks matching a mood value.</summary>
    public const string MoodTracks = $"{ApiVersion.Prefix}/library/moods/{{value}}/tracks";

    /// <summary>GET/POST — list playlists or create one by name.</summary>
    public const string Playlists = $"{ApiVersion.Prefix}/playlists";

    /// <summary>GET/POST — list the dynamic playlists, or create one (filters +
    /// caps) to save a generated playlist or author one by hand.</summary>
    public const string DynamicPlaylists = $"{ApiVersion.Prefix}/playlists/dynamic";

    /// <summary>GET/PUT/DELETE — playlist metadata; DELETE → 204, 400, or 404.</summary>
    public const string PlaylistById = $"{ApiVersion.Prefix}/playlists/{{id}}";

    /// <summary>GET — one dynamic playlist detail (filters + quality gates + caps).</summary>
    public const string PlaylistDynamic = $"{ApiVersion.Prefix}/playlists/{{id}}/dynamic";

    /// <summary>GET — playlist contents from the stored two-table representation.</summary>
    public const string PlaylistTracks = $"{ApiVersion.Prefix}/playlists/{{id}}/tracks";

    /// <summary>DELETE — remove one dataset-row of a playlist (a specific docking).</summary>
    public const string PlaylistTrackById = $"{ApiVersion.Prefix}/playlists/{{id}}/tracks/{{trackId}}";

    /// <summary>POST — append a batch of track ids, or the whole library.</summary>
    public const string PlaylistTracksBatch = $"{ApiVersion.Prefix}/playlists/{{id}}/tracks/batch";

    /// <summary>POST — remove a batch of track ids.</summary>
    public const string PlaylistTracksBatchRemove = $"{ApiVersion.Prefix}/playlists/{{id}}/tracks/batch/remove";

    /// <summary>GET — a dynamic playlist's generation history.</summary>
    public const string PlaylistGenerationHistory = $"{ApiVersion.Prefix}/playlists/{{id}}/generation-history";

    /// <summary>POST — regenerate a saved dynamic playlist.</summary>
    public const string PlaylistGenerate = $"{ApiVersion.Prefix}/playlists/{{id}}/generate";

    /// <summary>POST — promote the playlist's curation.</summary>
    public const string PlaylistCurationPromote = $"{ApiVersion.Prefix}/playlists/{{id}}/curation/promote";

    /// <summary>Playlist curation DELETE to clear or PUT to set the curation state.</summary>
    public const string PlaylistCuration = $"{ApiVersion.Prefix}/playlists/{{id}}/curation";

    /// <summary>Playlist exclusion PUT to set the exclusion, or DELETE to clear it.</summary>
    public const string PlaylistExclusions = $"{ApiVersion.Prefix}/playlists/{{id}}/exclusions";

    /// <summary>GET — export format <c>xspf</c> or <c>m3u</c>.</summary>
    public const string PlaylistExport = $"{ApiVersion.Prefix}/playlists/{{id}}/export/{{format}}";

    /// <summary>POST raw <c>text/plain</c> — import an extended M3U/M3U8 and
    /// create a playlist.</summary>
    public const string PlaylistImport = $"{ApiVersion.Prefix}/playlists/import";

    /// <summary>GET/POST/DELETE — play queue.</summary>
    public const string Queue = $"{ApiVersion.Prefix}/queue";

    /// <summary>POST — append tracks to the queue.</summary>
    public const string QueueTracks = $"{ApiVersion.Prefix}/queue/tracks";

    /// <summary>POST — insert tracks to play next.</summary>
    public const string QueueTracksNext = $"{ApiVersion.Prefix}/queue/tracks/next";

    /// <summary>POST — replace the queue with a playlist's tracks in stored positional order.</summary>
    public const string QueuePlaylist = $"{ApiVersion.Prefix}/queue/playlist";

    /// <summary>DELETE — remove a single queue item.</summary>
    public const string QueueItemById = $"{ApiVersion.Prefix}/queue/items/{{itemId}}";

    /// <summary>POST — report a played queue track.</summary>
    public const string QueuePlayed = $"{ApiVersion.Prefix}/queue/played";

    /// <summary>POST — toggle the queue's shuffle mode.</summary>
    public const string QueueShuffle = $"{ApiVersion.Prefix}/queue/shuffle";

    /// <summary>POST — request the next repeat mode in the cycle.</summary>
    public const string QueueRepeat = $"{ApiVersion.Prefix}/queue/repeat";

    /// <summary>POST — move to a specific position in the current queue.</summary>
    public const string QueuePosition = $"{ApiVersion.Prefix}/queue/position";

    /// <summary>The device session.</summary>
    public const string Session = $"{ApiVersion.Prefix}/session";

    /// <summary>GET — current device session state.</summary>
    public const string SessionState = $"{ApiVersion.Prefix}/session/state";

    /// <summary>The hub mount path (no API prefix).</summary>
    public const string HubPath = "/hub/v1";
}
#endregion
