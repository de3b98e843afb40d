/*
 * Checks that RemotePlaylistService.GetAllPlaylistsAsync pages through the playlists route with a
 * page size of 500 until it holds the reported total. Page 1 returns 500 playlists and any other
 * page returns one, each with a total of 501, so exactly two requests are expected.
 */
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.Client;

public class RemotePlaylistServiceTests
{
    private static PlaylistDto Playlist(int id) => new(id, $"P{id}", null, "manual", 0, 0, DateTime.UnixEpoch, DateTime.UnixEpoch, null, null);

    [Fact]
    public async Task All_playlists_are_read_page_by_page_until_the_reported_total()
    {
        // Matching "page=1&" with the ampersand keeps page 10 and higher from matching too.
        var handler = new RecordingHandler(request => RecordingHandler.Json(request.RequestUri!.Query.Contains("page=1&")
            ? new PagedResult<PlaylistDto>(Enumerable.Range(1, 500).Select(Playlist).ToList(), 1, 500, 501)
            : new PagedResult<PlaylistDto>([Playlist(501)], 2, 500, 501)));

        var all = await new RemotePlaylistService(handler.Client()).GetAllPlaylistsAsync();

        Assert.Equal(501, all.Count);
        Assert.Equal(["/api/v1/playlists?page=1&pageSize=500", "/api/v1/playlists?page=2&pageSize=500"], handler.Requests.Select(r => r.PathAndQuery));
    }
}
