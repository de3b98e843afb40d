/*
 * Runs a real DAAP share server on a free local port over a temporary folder holding two generated
 * audio files, one tagged with title, artist and album and one plain. DaapLibraryClient is then
 * driven against it over HTTP. The client lists tracks, artists, albums and an album's tracks, and
 * streams a song whose bytes must match the file on disk.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Network;
using PelvaZo.Stubs.Daap;
using PelvaZo.Tests.Playback;
using PelvaZo.Tests.RemoteServer;

namespace PelvaZo.Tests.Services;

public sealed class DaapLibraryClientTests
{
    [Fact]
    public async Task Lists_a_shares_songs_albums_and_artists_and_streams_a_song()
    {
        using var audio = new GeneratedAudio();
        // This file is tagged through TagLib and saved before the share starts, so the server
        // reads those tags.
        var tagged = audio.Make("b-tagged.flac", "-r 44100 -c 2", "synth 1 sine 440");
        using (var file = TagLib.File.Create(tagged))
        {
            (file.Tag.Title, file.Tag.Performers, file.Tag.Album) = ("Tagged Song", ["Share Artist"], "Share Album");
            file.Save();
        }
        // An untagged file: its title comes back as the file name without extension, and its
        // artist and album as null.
        audio.Make("a-plain.wav", "-r 8000 -c 1", "synth 1 sine 220");
        var port = RemoteServerHostTests.FreePort();
        await using var share = DaapShareServer.Build(["--folder", audio.Folder, "--name", "Share", "--urls", $"http://127.0.0.1:{port}"]);
        await share.StartAsync();
        var server = new DiscoveredServer { Id = "Share._daap._tcp.local", Name = "Share", Host = "127.0.0.1", Port = port, Protocol = NetworkProtocol.Daap };
        await using var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        var client = new DaapLibraryClient(services.GetRequiredService<IHttpClientFactory>());

        Assert.True(await client.PingAsync(server));
        var tracks = await client.GetTracksAsync(server);
        // The plain file is listed first, which is why tracks[1] is the tagged song below.
        Assert.Equal([("a-plain", null, null, "audio/wav"), ("Tagged Song", "Share Artist", "Share Album", "audio/flac")],
            tracks.Select(t => (t.Title, t.Artist, t.Album, t.ContentType)));
        Assert.Equal(["Share Artist"], (await client.GetArtistsAsync(server)).Select(a => a.Name));
        // Only the tagged file has an album, so exactly one album is listed.
        var album = Assert.Single(await client.GetAlbumsAsync(server));
        Assert.Equal(["Tagged Song"], (await client.GetAlbumTracksAsync(server, album.Id)).Select(t => t.Title));

        await using var stream = await client.GetTrackStreamAsync(server, tracks[1].Id);
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        Assert.Equal(await File.ReadAllBytesAsync(tagged), copy.ToArray());
        // The stream URL the player is handed works on its own.
        using var http = new HttpClient();
        // Fetched with a fresh HttpClient outside DaapLibraryClient; the byte count must equal the
        // file size.
        Assert.Equal(new FileInfo(tagged).Length, (await http.GetByteArrayAsync(tracks[1].StreamUrl)).Length);
    }
}
