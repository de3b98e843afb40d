/*
 * Runs the library routes of a live pelvazo-remote through the shared LibraryServer fixture, over
 * the four tracks TestLibrary scans. The routes covered are track paging, search, artists, albums,
 * artwork, facets, folders, streaming, patches and play events. Each JSON read goes through Get,
 * which fails with the path, status and body before it deserializes. The collection shares one
 * server and one database, so the folder test restores its exclusion in a finally block, letting
 * later tests see the whole library.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Remote.Contracts;
using static PelvaZo.Tests.RemoteServer.Library.TestLibrary;

namespace PelvaZo.Tests.RemoteServer.Library;

/// <summary>Each LibraryController route group, called on pelvazo-remote over a scanned library.</summary>
[Collection(nameof(LibraryServer))]
public sealed class LibraryRoutesTests(LibraryServer server)
{
    /// <summary>
    /// Forwards to the fixture's default client, so every call carries the device token minted when
    /// the fixture starts.
    /// </summary>
    private Task<T> Get<T>(string path) => server.GetAsync<T>(path);

    [Fact]
    public async Task Track_pages_search_sort_filter_and_page_and_one_track_shows_its_details_and_similar_tracks()
    {
        // With pageSize=1 the four scanned tracks (two jazz FLACs, Sunrise and the untagged hum)
        // make four pages, and sort=year is expected to put Sunrise first.
        var byYear = await Get<PagedResult<TrackDto>>("/api/v1/tracks?sort=year&pageSize=1");
        Assert.Equal(("Sunrise", 4, 4), (byYear.Items.Single().Title, byYear.TotalCount, byYear.TotalPages));
        // Only the two Jazz-tagged tracks pass requiredGenre, and a descending title sort puts
        // Night Drive before Blue Hour.
        var jazz = await Get<PagedResult<TrackDto>>("/api/v1/tracks?requiredGenre=Jazz&sort=Title&sortDescending=true");
        Assert.Equal(["Night Drive", "Blue Hour"], jazz.Items.Select(t => t.Title));
        // Blue Hour is Calm too but also carries Melancholic, so excludedMood is what leaves Night
        // Drive as the single result.
        var calm = await Get<PagedResult<TrackDto>>("/api/v1/tracks?q=night&requiredMood=Calm&excludedMood=Melancholic");
        Assert.Equal("Night Drive", calm.Items.Single().Title);

        var first = await server.Http.GetAsync("/api/v1/tracks");
        // Resends the same list request with the first response's ETag in If-None-Match, so an
        // unchanged library must answer 304. The ! assumes the server sent an ETag.
        using var again = new HttpRequestMessage(HttpMethod.Get, "/api/v1/tracks") { Headers = { IfNoneMatch = { first.Headers.ETag! } } };
        Assert.Equal(HttpStatusCode.NotModified, (await server.Http.SendAsync(again)).StatusCode);

        var id = server.Ids["Night Drive"];
        var track = await Get<TrackDto>($"/api/v1/tracks/{id}");
        // Artist, album, year and track number come from the ffmpeg tags that TestLibrary.Tagged
        // writes.
        Assert.Equal((Jazz, JazzAlbum, 2001, 1, "FLAC"), (track.Artist, track.Album, track.Year, track.TrackNumber, track.FileFormat));
        // The sine was generated for 2 seconds, so the duration must fall within 100 ms of 2000. A
        // missing duration becomes 0 and fails the range.
        Assert.InRange(track.DurationMs ?? 0, 1900, 2100);
        var details = await Get<BrowseTrackDto>($"/api/v1/tracks/{id}/details");
        // Genres, then subgenres, then moods. Jazz comes from the file tag, while Cool Jazz and
        // Calm come from rows added after the scan.
        Assert.Equal(["Jazz", "Cool Jazz", "Calm"], details.Genres.Concat(details.Subgenres).Concat(details.Moods));
        // The only similarity row pairs Night Drive with Blue Hour at 87, so exactly one similar
        // track with that score is expected.
        var similar = Assert.Single(await Get<List<SimilarTrackDto>>($"/api/v1/tracks/{id}/similar"));
        Assert.Equal(("Blue Hour", 87d), (similar.TrackTitle, similar.Similarity));
    }

    [Fact]
    public async Task Library_search_and_the_artist_and_album_lists_show_the_library()
    {
        // q=jazz finds both Jazz-tagged tracks, and sort=TrackNumber orders them 1 then 2.
        var found = await Get<List<TrackSearchResultDto>>("/api/v1/library/tracks/search?q=jazz&sort=TrackNumber");
        Assert.Equal(["Night Drive", "Blue Hour"], found.Select(r => r.Track.Title));
        Assert.Single(await Get<List<TrackSearchResultDto>>("/api/v1/library/tracks/search?q=jazz&maxResults=1"));
        // The search reads a filter as /api/v1/tracks does: values combine with AND and match
        // exactly, and a vocal type is the vocal gender.
        Assert.Empty(await Get<List<TrackSearchResultDto>>("/api/v1/library/tracks/search?requiredGenre=Jazz&requiredGenre=Rock"));
        Assert.Empty(await Get<List<TrackSearchResultDto>>("/api/v1/library/tracks/search?requiredGenre=jazz"));
        Assert.Equal("Night Drive", (await Get<List<TrackSearchResultDto>>("/api/v1/library/tracks/search?requiredVocalType=Female")).Single().Track.Title);

        var artists = await Get<List<ArtistSummaryDto>>("/api/v1/library/artists");
        var trio = artists.Single(a => a.Name == Jazz);
        // The trio has one album and two tracks, and its thumbnail route uses the percent-encoded
        // artist name as the key.
        Assert.Equal((1, 2, "/api/v1/artists/Nocturne%20Trio/thumbnail"), (trio.AlbumCount, trio.TrackCount, trio.ThumbnailPath));
        // The & in the name must be encoded as %26, or it would split the query string.
        var albums = await Get<List<AlbumSummaryDto>>("/api/v1/library/albums?artistName=Sol%20%26%20Luna");
        Assert.Equal((RockAlbum, 2010), (albums.Single().Title, albums.Single().Year));

        var albumPage = await Get<PagedResult<AlbumDto>>("/api/v1/albums");
        // Night Drive is expected before Daybreak, so the default album order is not by title.
        Assert.Equal([JazzAlbum, RockAlbum], albumPage.Items.Select(a => a.Title));
        var artistPage = await Get<PagedResult<ArtistDto>>("/api/v1/artists?page=2&pageSize=1");
        // The untagged hum adds no artist, which leaves two artists. Page 2 of size 1 is Sol &
        // Luna, whose Id is its encoded name.
        Assert.Equal(("Sol%20%26%20Luna", Rock, 2), (artistPage.Items.Single().Id, artistPage.Items.Single().Name, artistPage.TotalCount));
    }

    [Fact]
    public async Task Artists_and_albums_give_details_tracks_and_their_artwork()
    {
        var artist = await Get<ArtistDetailsResponseDto>("/api/v1/artists/Nocturne%20Trio");
        // Both of the trio's tracks carry Calm, so Calm leads the top moods with a count of 2.
        Assert.Equal((2, 1, "Calm", 2), (artist.TotalTracks, artist.TotalAlbums, artist.TopMoods[0].Name, artist.TopMoods[0].Count));
        Assert.Equal("Sunrise", (await Get<List<BrowseTrackDto>>("/api/v1/artists/Sol%20%26%20Luna/tracks")).Single().Title);

        var albums = await Get<List<AlbumSummaryDto>>("/api/v1/library/albums");
        // Album ids are assigned by the scan, so they are looked up by title from the summary
        // list.
        var (night, day) = (albums.Single(a => a.Title == JazzAlbum).Id, albums.Single(a => a.Title == RockAlbum).Id);
        var album = await Get<AlbumDetailsResponseDto>($"/api/v1/albums/{night}");
        Assert.Equal(2001, album.Year);
        Assert.Equal(["Night Drive", "Blue Hour"], album.Tracks.Select(t => t.Title));
        Assert.Equal(2, (await Get<List<BrowseTrackDto>>($"/api/v1/albums/{night}/tracks")).Count);

        // The jazz album has folder art, the rock album art embedded in its file.
        var folderArt = await File.ReadAllBytesAsync(Path.Combine(server.Music, Jazz, JazzAlbum, "cover.png"));
        // Music is root/music, so .. reaches root/art.jpg. TestLibrary copies that file unchanged
        // into the MP3 as its picture.
        var embedded = await File.ReadAllBytesAsync(Path.Combine(server.Music, "..", "art.jpg"));
        // Each entry holds a route, the exact bytes it must return and its media type. Artist
        // thumbnails follow their album's art, folder PNG for the trio and embedded JPEG for Sol &
        // Luna.
        foreach (var (path, bytes, type) in new[]
                 {
                     ("/api/v1/artists/Nocturne%20Trio/thumbnail", folderArt, "image/png"),
                     ($"/api/v1/albums/{night}/thumbnail", folderArt, "image/png"),
                     ($"/api/v1/albums/{day}/artwork", embedded, "image/jpeg"),
                     ("/api/v1/artists/Sol%20%26%20Luna/thumbnail", embedded, "image/jpeg"),
                     ($"/api/v1/tracks/{server.Ids["Sunrise"]}/artwork", embedded, "image/jpeg"),
                 })
        {
            var response = await server.Http.GetAsync(path);
            Assert.Equal(type, response.Content.Headers.ContentType?.MediaType);
            Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
        }
        // The hum has neither folder art nor an embedded picture, so its artwork route must answer
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Http.GetAsync($"/api/v1/tracks/{server.Ids["hum"]}/artwork")).StatusCode);
    }

    [Fact]
    public async Task Genre_and_mood_facets_value_lists_and_tag_tracks_count_the_tags()
    {
        var genres = await Get<List<FacetBrowseResultDto>>("/api/v1/library/facets/genres");
        // Facets count tracks per value. The untagged hum adds no genre, and the hum carries no
        // mood rows.
        Assert.Equal([("Jazz", 2), ("Rock", 1)], genres.Select(f => (f.Value, f.Count)));
        var moods = await Get<List<FacetBrowseResultDto>>("/api/v1/library/facets/moods");
        Assert.Equal([("Calm", 2), ("Energetic", 1), ("Melancholic", 1)], moods.Select(f => (f.Value, f.Count)));
        // With requiredGenre=Jazz the facets count only the filtered tracks, so Energetic, which
        // belongs to Sunrise, drops out.
        var groups = await Get<List<FacetGroupDto>>("/api/v1/library/facets/tracks?requiredGenre=Jazz");
        Assert.Equal([("Jazz", 2)], groups.Single(g => g.Dimension == "Genre").Values.Select(v => (v.Label, v.Count)));
        Assert.Equal([("Calm", 2), ("Melancholic", 1)], groups.Single(g => g.Dimension == "Mood").Values.Select(v => (v.Label, v.Count)));

        // The dimension in the path is matched without regard to case, since both subgenre and
        // Mood are accepted.
        Assert.Equal(["Cool Jazz"], await Get<List<string>>("/api/v1/library/values/subgenre"));
        Assert.Equal(["Calm", "Energetic", "Melancholic"], await Get<List<string>>("/api/v1/library/values/Mood"));
        foreach (var (dimension, value) in new[] { ("theme", "Night"), ("instrument", "Piano"), ("vocaltype", "Female"), ("productionstyle", "Lo-fi") })
            Assert.Equal([value], await Get<List<string>>($"/api/v1/library/values/{dimension}"));
        // The genre in this path is matched whatever its case, unlike the exact requiredGenre
        // filter.
        Assert.Equal(2, (await Get<List<BrowseTrackDto>>("/api/v1/library/genres/jazz/tracks")).Count);
        Assert.Equal("Sunrise", (await Get<List<BrowseTrackDto>>("/api/v1/library/moods/Energetic/tracks")).Single().Title);
    }

    [Fact]
    public async Task Folders_list_their_tracks_and_an_excluded_folder_leaves_browsing_until_included_again()
    {
        var root = (await Get<List<FolderNodeDto>>("/api/v1/library/folders")).Single();
        // The single root is the scanned music folder, and it counts all four tracks, the hum in
        // Loose among them.
        Assert.Equal(("music", 4), (root.DisplayName, root.TrackCount));
        // Children come in name order, so index 1 is the Nocturne Trio folder.
        Assert.Equal(["Loose", Jazz, Rock], root.Children.Select(c => c.DisplayName));
        var trio = root.Children[1];
        // The node's Key selects the folder, and the tracks of its nested album folder are listed
        // with it.
        Assert.Equal(["Night Drive", "Blue Hour"], (await Get<List<BrowseTrackDto>>($"/api/v1/library/folders/tracks?folderKey={trio.Key}")).Select(t => t.Title));

        // The route is keyed by the node's LibraryFolderId, while the body names the folder by its
        // Key.
        var exclusions = $"/api/v1/library/folders/{trio.LibraryFolderId}/exclusions";
        Assert.Equal(HttpStatusCode.NoContent, (await server.Http.PostAsJsonAsync(exclusions, new FolderExclusionDto(trio.Key))).StatusCode);
        try
        {
            Assert.True((await Get<List<FolderNodeDto>>("/api/v1/library/folders")).Single().Children[1].IsExcluded);
            Assert.DoesNotContain(Jazz, (await Get<List<ArtistSummaryDto>>("/api/v1/library/artists")).Select(a => a.Name));
        }
        finally
        {
            // Sent by hand because a DELETE needs the same JSON body that the exclusion POST
            // carried.
            using var include = new HttpRequestMessage(HttpMethod.Delete, exclusions) { Content = JsonContent.Create(new FolderExclusionDto(trio.Key)) };
            Assert.Equal(HttpStatusCode.NoContent, (await server.Http.SendAsync(include)).StatusCode);
        }
        Assert.Contains(Jazz, (await Get<List<ArtistSummaryDto>>("/api/v1/library/artists")).Select(a => a.Name));
    }

    [Fact]
    public async Task Streams_serve_the_original_file_with_ranges_and_AAC_through_ffmpeg()
    {
        var id = server.Ids["Night Drive"];
        var file = await File.ReadAllBytesAsync(Path.Combine(server.Music, Jazz, JazzAlbum, "01 Night Drive.flac"));
        var info = await Get<StreamInfoDto>($"/api/v1/tracks/{id}/stream-info");
        // MaxConcurrentTranscodes is 1 because the fixture starts the server with --max-transcodes
        // 1.
        Assert.Equal(("audio/flac", true, true, 1), (info.Original.ContentType, info.Original.SupportsRanges, info.TranscodingAvailable, info.MaxConcurrentTranscodes));
        Assert.Equal(["low", "normal", "high", "veryhigh"], info.Qualities.Select(q => q.Quality));

        // Without a quality the stream is the original file, byte for byte.
        Assert.Equal(file, await server.Http.GetByteArrayAsync($"/api/v1/tracks/{id}/stream"));
        // HTTP ranges are inclusive, so 100-199 is 100 bytes. That matches file[100..200], whose
        // end is exclusive.
        using var range = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/tracks/{id}/stream") { Headers = { Range = new(100, 199) } };
        var part = await server.Http.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(file[100..200], await part.Content.ReadAsByteArrayAsync());

        // Asking for a quality makes the server transcode to AAC.
        var aac = await server.Http.GetAsync($"/api/v1/tracks/{id}/stream?quality=high");
        var bytes = await aac.Content.ReadAsByteArrayAsync();
        Assert.Equal("audio/aac", aac.Content.Headers.ContentType?.MediaType);
        // An ADTS frame starts with a 12-bit sync word of all ones: a first byte of 0xFF and a
        // high nibble of 0xF in the second byte.
        Assert.True(bytes.Length > 1000 && bytes[0] == 0xFF && (bytes[1] & 0xF0) == 0xF0, "an ADTS stream");
        // Five seconds from the end of the five-minute hum, not the whole of it.
        var tail = await server.Http.GetByteArrayAsync($"/api/v1/tracks/{server.Ids["hum"]}/stream?quality=low&startSeconds=295");
        Assert.InRange(tail.Length, 1000, 100_000);
    }

    [Fact]
    public async Task Patching_a_track_rates_and_favours_it_and_plays_count_once_per_listening()
    {
        var id = server.Ids["Blue Hour"];
        // Sets a rating of 4 and marks the track as a favourite.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Http.PatchAsJsonAsync($"/api/v1/tracks/{id}", new TrackPatchDto(4, true))).StatusCode);
        // The is var pattern binds the fetched track, so both fields can be compared as one tuple.
        Assert.Equal((4, true), (await Get<TrackDto>($"/api/v1/tracks/{id}")) is var t ? (t.UserRating, t.IsFavorite) : default);
        // A favourite is also expected as a row in the playlist of type favorites, which is
        // checked straight in the database.
        await using (var db = await server.Db.CreateDbContextAsync())
            Assert.Contains(id, await db.PlaylistTracks.Where(p => p.Playlist.PlaylistType == "favorites").Select(p => p.TrackId).ToListAsync());
        // A rating of 0 is expected to clear the rating to null.
        await server.Http.PatchAsJsonAsync($"/api/v1/tracks/{id}", new TrackPatchDto(0, null));
        Assert.Null((await Get<TrackDto>($"/api/v1/tracks/{id}")).UserRating);

        // A progress upload, then the final one for the same start, sent twice as a retry does:
        // one history row, one play.
        var song = server.Ids["Night Drive"];
        // Each event uses the same start time, and that time ties them to one listening.
        var at = DateTime.UtcNow.AddMinutes(-1);
        var final = new PlayEventDto(at, 2000, true, false, true);
        foreach (var play in new[] { new PlayEventDto(at, 900, false, false, false), final, final })
            Assert.Equal(HttpStatusCode.NoContent, (await server.Http.PostAsJsonAsync($"/api/v1/tracks/{song}/plays", play)).StatusCode);
        await using var check = await server.Db.CreateDbContextAsync();
        // SingleAsync fails if the progress upload or the repeated final event left a second
        // history row.
        var row = await check.PlayHistories.SingleAsync(h => h.TrackId == song);
        Assert.Equal((2000, true), (row.PlayDurationMs, row.WasCompleted));
        var played = await check.Tracks.SingleAsync(x => x.Id == song);
        // Counts of 1 show that neither the progress upload nor the retry was counted as another
        // play.
        Assert.Equal((1, 1, 2000), (played.PlayCount, played.CompletedCount, played.TotalPlayDurationMs));
    }
}
