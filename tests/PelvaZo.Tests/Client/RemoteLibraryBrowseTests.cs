/*
 * Tests the remote browsing layer without a server. RemoteLibraryBrowseMapper turns DTOs into
 * domain tracks and folders. RemoteLibraryBrowseService is driven through a RecordingHandler that
 * answers with canned JSON and records each request, so the tests can check both the mapped
 * results and the exact query string that was sent.
 */
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.Client;

public class RemoteLibraryBrowseTests
{
    /// <summary>
    /// Builds a complete BrowseTrackDto from fixed values, varying only the id, vocal gender and
    /// production style. The positional arguments must follow the record's field order.
    /// </summary>
    private static BrowseTrackDto Dto(int id, string? vocalGender, string? productionStyle) => new(
        id, "Song", "Band", "Record", "Band", 2001, 1, 1, 180_000, 320, 44_100, "MP3", 1_000, 3, null, 0, 3, 540_000,
        4, true, 120, 5, 5, 5, 1, 8, 6, null, "en", -6f, 0.9f, -7f, 0.95f, DateTime.UnixEpoch, DateTime.UnixEpoch,
        ["Rock"], ["Grunge"], ["Calm"], [], ["Guitar"], vocalGender, null, productionStyle);

    [Fact]
    public void A_track_keeps_its_tags_keyed_to_its_id_and_gets_no_empty_child_rows()
    {
        // The first delegate builds the stream URI for an id and the second resolves
        // server-relative paths. The artwork URL still ends up under the track id on the same
        // host.
        var track = RemoteLibraryBrowseMapper.ToDomain(
            Dto(7, null, "Lo-fi"),
            id => new Uri($"http://nas:5734/api/v1/tracks/{id}/stream"),
            path => new Uri(new Uri("http://nas:5734"), path));

        Assert.Equal("http://nas:5734/api/v1/tracks/7/stream", track.FilePath);
        Assert.Equal("http://nas:5734/api/v1/tracks/7/artwork", track.ArtworkUrl);
        Assert.Equal(("Rock", 7), (track.Genres.Single().Genre, track.Genres.Single().TrackId));
        Assert.Equal(7, track.Moods.Single().TrackId);
        // A null vocal gender produces no VocalCharacteristics at all instead of an empty child
        // row, while a production style does produce its row.
        Assert.Null(track.VocalCharacteristics);
        Assert.Equal("Lo-fi", track.ProductionStyle!.ProductionStyle);
        // The mapping also works without any path resolver.
        Assert.Equal("Female", RemoteLibraryBrowseMapper.ToDomain(Dto(8, "Female", null), null).VocalCharacteristics!.VocalGender);
    }

    [Fact]
    public void A_folder_maps_its_whole_tree_with_the_server_key_as_path()
    {
        // The leaf's Path "a/b" is the server key, and the mapper copies it into the nested child
        // together with IsExcluded.
        var leaf = new FolderNodeDto("a/b", "b", 3, 1, true, []);
        var folder = RemoteLibraryBrowseMapper.ToDomain(new FolderNodeDto("a", "a", 5, 1, false, [leaf]));
        Assert.Equal(("a/b", true), (folder.Children.Single().Path, folder.Children.Single().IsExcluded));
    }

    [Fact]
    public async Task A_search_sends_each_filter_value_as_a_repeated_key_the_server_binds()
    {
        // The handler returns the same single result whatever request it receives.
        var handler = new RecordingHandler(_ => RecordingHandler.Json(new[] { new TrackSearchResultDto(Dto(3, null, null)) }));
        // The blank genre " " is left out of the query. "Jazz & Blues" is percent-encoded, and
        // each remaining genre becomes its own requiredGenre key.
        var filter = new LibraryFilter { RequiredGenres = ["Rock", "Jazz & Blues", " "], EraRange = new RangeValue(1990, 1999), UnplayedOnly = true };

        var results = await new RemoteLibraryBrowseService(handler.Client()).SearchTracksAsync("grunge", filter, SortOption.Year, true, 10);

        Assert.Equal(3, results.Single().Track.Id);
        Assert.Equal(
            "/api/v1/library/tracks/search?q=grunge&sort=Year&sortDescending=true&requiredGenre=Rock&requiredGenre=Jazz%20%26%20Blues"
            + "&eraMin=1990&eraMax=1999&unplayedOnly=true&maxResults=10",
            handler.Requests.Single().PathAndQuery);
    }

    [Fact]
    public async Task Artist_and_album_thumbnails_resolve_against_the_server_and_a_missing_one_stays_missing()
    {
        // The handler picks the artists or the albums payload by the request path's suffix.
        var handler = new RecordingHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/artists")
            ? RecordingHandler.Json(new[] { new ArtistSummaryDto("Band", 1, 2, "/api/v1/artists/Band/thumbnail"), new ArtistSummaryDto("Quiet", 1, 1, null!) })
            : RecordingHandler.Json(new[] { new AlbumSummaryDto("x", "Record", "Band", 2001, 2, "/api/v1/albums/x/thumbnail"), new AlbumSummaryDto("y", "Demo", "Quiet", null, 1, null!) }));
        var browse = new RemoteLibraryBrowseService(handler.Client());

        // A relative thumbnail path is resolved against the client's base address, and a null path
        // stays null instead of becoming the base address.
        Assert.Equal(["http://127.0.0.1:5734/api/v1/artists/Band/thumbnail", null], (await browse.GetArtistsAsync()).Select(a => a.SampleArtworkUrl));
        Assert.Equal(["http://127.0.0.1:5734/api/v1/albums/x/thumbnail", null], (await browse.GetAlbumsAsync()).Select(a => a.SampleArtworkUrl));
    }
}
