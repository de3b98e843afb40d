/*
 * Lists and streams the songs of one DAAP server. Every public query goes through GetSongsAsync,
 * which gets a cached (session, database) pair from SessionAsync, fetches the whole item listing
 * and parses it into Song records. Artists, albums and album tracks are then derived in memory
 * from that list, so each call downloads the full listing again. Parsing is layered: Elements
 * splits bytes into code/value pairs, Fields turns a container into a dictionary, Items digs the
 * listing entries out of a reply, and Int and Text read single fields. Sessions are shared across
 * calls, keyed by host and port.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Network;

/// <summary>
/// Reads a DAAP share that <see cref="NetworkDiscoveryService"/> found: logs in once per server
/// (/login gives the session id), takes the first database (/databases) and lists its songs
/// (/databases/{db}/items); a song streams from /databases/{db}/items/{id}.{format}. Replies are
/// DMAP: a four-letter code, a big-endian 32-bit length and the value, containers nesting
/// further elements. Artists and albums are gathered from the song list.
/// </summary>
public sealed class DaapLibraryClient(IHttpClientFactory http) : INetworkLibraryClient
{
    private const string SongFields = "dmap.itemid,dmap.itemname,daap.songartist,daap.songalbum,daap.songalbumid,daap.songformat";
    /// <summary>
    /// Holds the session id and the id of the first database for each host:port.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Session, int Database)> _sessions = new();

    /// <summary>
    /// AlbumId is kept beside the track because RemoteTrack has no field for it, and albums are
    /// grouped by it.
    /// </summary>
    private sealed record Song(RemoteTrack Track, string AlbumId);

    public NetworkProtocol Protocol => NetworkProtocol.Daap;

    public async Task<bool> PingAsync(DiscoveredServer server, CancellationToken ct = default)
    {
        try
        {
            // Ping is true when the reply holds a top-level msrv element. Only HTTP failures give
            // false; a malformed reply still throws InvalidDataException.
            return Elements(await GetAsync(server, "/server-info", ct)).Any(e => e.Code == "msrv");
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Songs without an artist are dropped. Names differing only in case collapse into the first
    /// one met, and the name also serves as the artist id.
    /// </summary>
    public async Task<IReadOnlyList<RemoteArtist>> GetArtistsAsync(DiscoveredServer server, CancellationToken ct = default) =>
        (await GetSongsAsync(server, ct)).Select(s => s.Track.Artist).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).Select(name => new RemoteArtist(name, name)).ToList();

    /// <summary>
    /// Songs without an album name are skipped; each album's title and artist come from the first
    /// song of its group.
    /// </summary>
    public async Task<IReadOnlyList<RemoteAlbum>> GetAlbumsAsync(DiscoveredServer server, CancellationToken ct = default) =>
        (await GetSongsAsync(server, ct)).Where(s => s.Track.Album is not null).GroupBy(s => s.AlbumId)
            .Select(g => new RemoteAlbum(g.Key, g.First().Track.Album!, g.First().Track.Artist))
            .OrderBy(a => a.Title, StringComparer.OrdinalIgnoreCase).ToList();

    public async Task<IReadOnlyList<RemoteTrack>> GetTracksAsync(DiscoveredServer server, CancellationToken ct = default) =>
        (await GetSongsAsync(server, ct)).Select(s => s.Track).ToList();

    public async Task<IReadOnlyList<RemoteTrack>> GetAlbumTracksAsync(DiscoveredServer server, string albumId, CancellationToken ct = default) =>
        (await GetSongsAsync(server, ct)).Where(s => s.AlbumId == albumId).Select(s => s.Track).ToList();

    public async Task<Stream> GetTrackStreamAsync(DiscoveredServer server, string trackId, CancellationToken ct = default)
    {
        var track = (await GetSongsAsync(server, ct)).FirstOrDefault(s => s.Track.Id == trackId)?.Track
            ?? throw new FileNotFoundException($"{server.Name} has no track {trackId}.");
        // ResponseHeadersRead lets the body stream instead of being buffered. The response is not
        // disposed here because its content stream is returned to the caller.
        var response = await Client().GetAsync(track.StreamUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(ct);
    }

    /// <summary>A session the server no longer knows (it restarted, or the session expired) is replaced once.</summary>
    private async Task<IReadOnlyList<Song>> GetSongsAsync(DiscoveredServer server, CancellationToken ct)
    {
        try
        {
            // Uses the cached session if there is one, so a stale session only shows up as an HTTP
            // failure here.
            return await GetSongsAsync(server, await SessionAsync(server, ct), ct);
        }
        catch (HttpRequestException) when (_sessions.TryRemove(Key(server), out _))
        {
            // The filter removes the cached session and retries only when one was actually
            // removed. A failure on this retry, or a login failure with nothing cached,
            // propagates.
            return await GetSongsAsync(server, await SessionAsync(server, ct), ct);
        }
    }

    private async Task<IReadOnlyList<Song>> GetSongsAsync(DiscoveredServer server, (int Session, int Database) login, CancellationToken ct)
    {
        var (session, database) = login;
        var reply = await GetAsync(server, $"/databases/{database}/items?type=music&meta={SongFields}&session-id={session}", ct);
        return Items(reply, "adbs").Select(item =>
        {
            var id = Int(item, "miid").ToString();
            var album = Text(item, "asal");
            // A song with no format is treated as mp3 for both the stream URL and the content
            // type.
            var format = Text(item, "asfm") ?? "mp3";
            var track = new RemoteTrack(id, Text(item, "minm") ?? id, Text(item, "asar"), album,
                $"{server.BaseUrl}/databases/{database}/items/{id}.{format}?session-id={session}", ContentType(format));
            // An 8-byte album id is read as an unsigned big-endian number and written in decimal.
            // Otherwise the album name is used, or an empty string, so same-named albums without
            // an id share one group.
            return new Song(track, item.TryGetValue("asai", out var albumId) && albumId.Length == 8
                ? BinaryPrimitives.ReadUInt64BigEndian(albumId).ToString() : album ?? "");
        }).ToList();
    }

    /// <summary>One login per server and port, kept for later calls and for the stream URLs.</summary>
    private async Task<(int Session, int Database)> SessionAsync(DiscoveredServer server, CancellationToken ct)
    {
        if (_sessions.TryGetValue(Key(server), out var known)) return known;
        // Single throws unless the login reply holds exactly one mlog element.
        var login = Elements(await GetAsync(server, "/login", ct)).Single(e => e.Code == "mlog");
        var session = Int(Fields(login.Value), "mlid");
        // Only the first database listed under avdb is used.
        var database = Int(Items(await GetAsync(server, $"/databases?session-id={session}", ct), "avdb").First(), "miid");
        return _sessions[Key(server)] = (session, database);
    }

    /// <summary>
    /// The key leaves out the server name, so the same host and port share one session.
    /// </summary>
    private static string Key(DiscoveredServer server) => $"{server.Host}:{server.Port}";

    private HttpClient Client() => http.CreateClient("Daap");

    private async Task<byte[]> GetAsync(DiscoveredServer server, string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, server.BaseUrl + path);
        request.Headers.Add("Client-DAAP-Version", "3.0");
        using var response = await Client().SendAsync(request, ct);
        // A non-success status throws HttpRequestException, which is what drives the session retry
        // and Ping's false.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Unknown formats get no content type.
    /// </summary>
    private static string? ContentType(string format) => format.ToLowerInvariant() switch
    {
        "mp3" => "audio/mpeg",
        "m4a" or "aac" => "audio/mp4",
        "flac" => "audio/flac",
        "ogg" => "audio/ogg",
        "wav" => "audio/wav",
        _ => null,
    };

    /// <summary>The listing items (mlcl/mlit) of a reply whose outer container is <paramref name="container"/>.</summary>
    private static IEnumerable<Dictionary<string, byte[]>> Items(byte[] reply, string container) =>
        Elements(Elements(reply).Single(e => e.Code == container).Value)
            .Where(e => e.Code == "mlcl").SelectMany(e => Elements(e.Value))
            .Where(e => e.Code == "mlit").Select(e => Fields(e.Value));

    private static Dictionary<string, byte[]> Fields(byte[] container)
    {
        var fields = new Dictionary<string, byte[]>();
        // TryAdd keeps the first occurrence when a code repeats inside one container.
        foreach (var (code, value) in Elements(container)) fields.TryAdd(code, value);
        return fields;
    }

    private static IEnumerable<(string Code, byte[] Value)> Elements(byte[] data)
    {
        // Walks header by header. A 4-byte value occupies 8 + 4 = 12 bytes, so the next element
        // starts at 12. Fewer than 8 bytes left ends the walk, and trailing bytes are ignored.
        for (var at = 0; at + 8 <= data.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at + 4));
            if (length < 0 || at + 8 + length > data.Length) throw new InvalidDataException("Truncated DMAP element.");
            // The value is copied into its own array, so nested parsing works on it independently.
            yield return (Encoding.ASCII.GetString(data, at, 4), data.AsSpan(at + 8, length).ToArray());
            at += 8 + length;
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException when the code is absent; otherwise reads the value's first four
    /// bytes as a big-endian int.
    /// </summary>
    private static int Int(Dictionary<string, byte[]> fields, string code) => BinaryPrimitives.ReadInt32BigEndian(fields[code]);

    /// <summary>
    /// An absent or empty value gives null, which lets callers fall back with ??.
    /// </summary>
    private static string? Text(Dictionary<string, byte[]> fields, string code) =>
        fields.TryGetValue(code, out var value) && value.Length > 0 ? Encoding.UTF8.GetString(value) : null;
}
