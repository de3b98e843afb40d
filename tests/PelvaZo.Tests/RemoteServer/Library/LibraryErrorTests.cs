/*
 * Checks the library routes' refusals over HTTP against the shared LibraryServer fixture of the
 * xUnit collection. Each response's status is compared with the problem type
 * LibraryServer.ProblemAsync extracts. Send builds a request, with a JSON body when one is given,
 * on the fixture's client, which carries the credentials the anonymous client lacks.
 */
using System.Net;
using System.Net.Http.Json;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server;

namespace PelvaZo.Tests.RemoteServer.Library;

/// <summary>The checks the library routes make before they answer, with their status and problem type.</summary>
[Collection(nameof(LibraryServer))]
public sealed class LibraryErrorTests(LibraryServer server)
{
    private async Task<(HttpStatusCode, string?)> Send(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        return await LibraryServer.ProblemAsync(await server.Http.SendAsync(request));
    }

    [Fact]
    public async Task Unknown_ids_give_404_and_invalid_input_400_before_any_query()
    {
        // An album id encoded from names that are not in the library.
        var nobody = AlbumIdCodec.Encode("Nope", "Nobody");
        // 43 characters pass the key format check that short fails below, so this key reaches the
        // lookup and finds nothing.
        var folderKey = new string('A', 43);
        foreach (var path in new[]
                 {
                     "/api/v1/tracks/999", "/api/v1/tracks/999/details", "/api/v1/artists/Nobody", "/api/v1/artists/Nobody/thumbnail",
                     $"/api/v1/albums/{nobody}", $"/api/v1/albums/{nobody}/artwork", "/api/v1/tracks/999/artwork",
                     "/api/v1/tracks/999/stream-info", "/api/v1/tracks/999/stream", $"/api/v1/library/folders/tracks?folderKey={folderKey}",
                 })
            Assert.Equal((HttpStatusCode.NotFound, "not-found"), await Send(HttpMethod.Get, path));
        // The bodies are accepted, so these 404s come from the missing track or folder 7;
        // TrackPatchDto with 3 passes here, while 6 is refused below.
        Assert.Equal((HttpStatusCode.NotFound, "not-found"), await Send(HttpMethod.Patch, "/api/v1/tracks/999", new TrackPatchDto(3, null)));
        Assert.Equal((HttpStatusCode.NotFound, "not-found"), await Send(HttpMethod.Post, "/api/v1/tracks/999/plays", new PlayEventDto(null, 1, true, false)));
        Assert.Equal((HttpStatusCode.NotFound, "not-found"), await Send(HttpMethod.Post, "/api/v1/library/folders/7/exclusions", new FolderExclusionDto(folderKey)));

        // An existing track, so the failures below come from the input and not from a missing id.
        var id = server.Ids["Sunrise"];
        foreach (var path in new[]
                 {
                     "/api/v1/tracks?sort=loudest", "/api/v1/tracks?eraMin=2000", "/api/v1/tracks?minRating=6",
                     "/api/v1/library/tracks/search?maxResults=0", "/api/v1/library/values/year", "/api/v1/albums/%21%21/tracks",
                     "/api/v1/library/folders/tracks?folderKey=short", "/api/v1/tracks/0/similar",
                     "/api/v1/artists/%20", "/api/v1/artists/%20/tracks", "/api/v1/artists/%20/thumbnail",
                     "/api/v1/library/genres/%20/tracks", "/api/v1/library/moods/%20/tracks",
                     $"/api/v1/tracks/{id}/stream?quality=lossless", $"/api/v1/tracks/{id}/stream?startSeconds=5",
                 })
            Assert.Equal((HttpStatusCode.BadRequest, "bad-request"), await Send(HttpMethod.Get, path));
        Assert.Equal((HttpStatusCode.BadRequest, "bad-request"), await Send(HttpMethod.Patch, $"/api/v1/tracks/{id}", new TrackPatchDto(6, null)));
        // Differs from the play posted to track 999 only in its last flag, which turns it into a
        // bad request on an existing track.
        Assert.Equal((HttpStatusCode.BadRequest, "bad-request"), await Send(HttpMethod.Post, $"/api/v1/tracks/{id}/plays", new PlayEventDto(null, 1, true, true)));

        // Paging out of range is brought into range rather than refused.
        var albums = await server.GetAsync<PagedResult<AlbumDto>>("/api/v1/albums?page=0&pageSize=900");
        // Page 0 becomes 1 and pageSize 900 is capped at 500.
        Assert.Equal((1, 500), (albums.Page, albums.PageSize));

        using var anonymous = new HttpClient { BaseAddress = server.Http.BaseAddress };
        Assert.Equal((HttpStatusCode.Unauthorized, "unauthorized"), await LibraryServer.ProblemAsync(await anonymous.GetAsync("/api/v1/tracks")));
        anonymous.DefaultRequestHeaders.Authorization = new("Bearer", "not-a-token");
        // A bearer value that is not a valid token is refused like no token at all, on the stream
        // route too.
        Assert.Equal((HttpStatusCode.Unauthorized, "unauthorized"), await LibraryServer.ProblemAsync(await anonymous.GetAsync($"/api/v1/tracks/{id}/stream")));
    }

    [Fact]
    public async Task Transcodes_beyond_the_limit_get_429_unsupported_files_415_and_a_server_without_ffmpeg_503()
    {
        var hum = $"/api/v1/tracks/{server.Ids["hum"]}/stream?quality=veryhigh";
        // Reading only the headers keeps this transcode running. While it is open a second one is
        // refused, so one running transcode reaches the limit here.
        using (var running = await server.Http.GetAsync(hum, HttpCompletionOption.ResponseHeadersRead))
        {
            Assert.Equal(HttpStatusCode.OK, running.StatusCode);
            Assert.Equal((HttpStatusCode.TooManyRequests, "transcoding-capacity"), await Send(HttpMethod.Get, hum));
        }
        // Ending the first stream ends its encoder and frees the slot.
        var freed = HttpStatusCode.TooManyRequests;
        // Retries up to 40 times, 100 ms apart (about 4 s), until a new stream is no longer
        // refused.
        for (var attempt = 0; attempt < 40 && freed == HttpStatusCode.TooManyRequests; attempt++, await Task.Delay(100))
        {
            using var next = await server.Http.GetAsync($"/api/v1/tracks/{server.Ids["Sunrise"]}/stream?quality=low");
            freed = next.StatusCode;
        }
        Assert.Equal(HttpStatusCode.OK, freed);

        var midi = Path.Combine(server.Music, "Loose", "tune.mid");
        await File.WriteAllBytesAsync(midi, [0x4D, 0x54, 0x68, 0x64]);
        // Inserted straight into the database under folder 1 rather than found by a scan; the Id
        // generated on save is used in the stream route.
        var track = new Track { FilePath = midi, Title = "tune", IsHidden = true, LibraryFolderId = 1, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        await using (var db = await server.Db.CreateDbContextAsync())
        {
            db.Tracks.Add(track);
            await db.SaveChangesAsync();
        }
        Assert.Equal((HttpStatusCode.UnsupportedMediaType, "unsupported-media"), await Send(HttpMethod.Get, $"/api/v1/tracks/{track.Id}/stream?quality=low"));

        // No ffmpeg on PATH, none configured, no managed install.
        var bare = await server.StartAsync(new Dictionary<string, string> { ["PATH"] = "/nonexistent", ["XDG_DATA_HOME"] = server.Data });
        var info = await server.GetAsync<StreamInfoDto>($"/api/v1/tracks/{server.Ids["Sunrise"]}/stream-info", bare);
        Assert.False(info.TranscodingAvailable);
        var refused = await LibraryServer.ProblemAsync(await bare.GetAsync($"/api/v1/tracks/{server.Ids["Sunrise"]}/stream?quality=low"));
        // Without ffmpeg, the same low-quality stream that worked above is refused with 503.
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "transcoding-unavailable"), refused);
    }
}
