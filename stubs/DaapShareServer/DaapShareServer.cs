// Stand-in for a DAAP music share (a music server on the local network), which cannot be had on
// this machine. It serves the audio files of one folder as one database, with as much of DAAP as
// the desktop's network library client (DaapLibraryClient) asks for: /server-info, /login,
// /databases, /databases/{db}/items with the requested song fields (name, artist, album, album
// id, format, as the files' tags give them) and the files themselves, byte ranges included.
// Replies are DMAP (four-letter code, big-endian length, value). Started as a program it also
// announces itself over mDNS as a _daap._tcp service, so the network view's scan finds it:
//   dotnet run --project stubs/DaapShareServer -- --folder ~/Music --name "Shared Music" --urls http://0.0.0.0:3689
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Makaretu.Dns;
using Microsoft.AspNetCore.Mvc;

namespace PelvaZo.Stubs.Daap;

public static class DaapShareServer
{
    private static readonly string[] AudioExtensions = [".mp3", ".flac", ".ogg", ".wav", ".m4a"];

    private sealed record Song(int Id, string Path, string Title, string? Artist, string? Album, long AlbumId, string Format);

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.StartAsync();
        using var mdns = new MulticastService();
        using var discovery = new ServiceDiscovery(mdns);
        var port = new Uri(app.Urls.First()).Port;
        discovery.Advertise(new ServiceProfile(app.Configuration["name"] ?? "PelvaZo DAAP stand-in", "_daap._tcp", (ushort)port));
        mdns.Start();
        await app.WaitForShutdownAsync();
    }

    /// <summary>Options: --folder (the folder served, default the current one) and --name.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var name = app.Configuration["name"] ?? "PelvaZo DAAP stand-in";
        var songs = Scan(Path.GetFullPath(app.Configuration["folder"] ?? "."));
        var sessions = new ConcurrentDictionary<int, bool>();

        app.MapGet("/server-info", () => Dmap(Container("msrv", Int("mstt", 200), Int("apro", 0x00030000), Text("minm", name))));
        app.MapGet("/login", () =>
        {
            var session = RandomNumberGenerator.GetInt32(1, int.MaxValue);
            sessions[session] = true;
            return Dmap(Container("mlog", Int("mstt", 200), Int("mlid", session)));
        });
        app.MapGet("/databases", ([FromQuery(Name = "session-id")] int? sessionId) => !Known(sessions, sessionId) ? Results.StatusCode(403)
            : Dmap(Container("avdb", Int("mstt", 200), Int("mrco", 1),
                Container("mlcl", Container("mlit", Int("miid", 1), Text("minm", name), Int("mimc", songs.Count))))));
        app.MapGet("/databases/1/items", ([FromQuery(Name = "session-id")] int? sessionId, string? meta) =>
        {
            if (!Known(sessions, sessionId)) return Results.StatusCode(403);
            var wanted = (meta ?? "dmap.itemid,dmap.itemname,daap.songartist,daap.songalbum,daap.songalbumid,daap.songformat").Split(',');
            var items = songs.Select(song => Container("mlit", wanted.Select(field => Field(field, song)).OfType<byte[]>().ToArray()));
            return Dmap(Container("adbs", Int("mstt", 200), Int("mrco", songs.Count), Container("mlcl", items.ToArray())));
        });
        app.MapGet("/databases/1/items/{file}", (string file, [FromQuery(Name = "session-id")] int? sessionId) =>
        {
            if (!Known(sessions, sessionId)) return Results.StatusCode(403);
            var song = int.TryParse(Path.GetFileNameWithoutExtension(file), out var id) ? songs.FirstOrDefault(s => s.Id == id) : null;
            return song is null ? Results.NotFound() : Results.File(song.Path, "application/octet-stream", enableRangeProcessing: true);
        });
        return app;
    }

    private static bool Known(ConcurrentDictionary<int, bool> sessions, int? sessionId) => sessionId is { } id && sessions.ContainsKey(id);

    /// <summary>The folder's audio files in path order; an album's id is its place among the albums.</summary>
    private static List<Song> Scan(string folder)
    {
        var albums = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(path => AudioExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            .Order(StringComparer.Ordinal)
            .Select((path, index) =>
            {
                string? title = null, artist = null, album = null, albumArtist = null;
                try
                {
                    using var tags = TagLib.File.Create(path);
                    (title, artist, album, albumArtist) = (tags.Tag.Title, tags.Tag.FirstPerformer, tags.Tag.Album, tags.Tag.FirstAlbumArtist);
                }
                catch (Exception ex) when (ex is TagLib.UnsupportedFormatException or TagLib.CorruptFileException) { }
                var albumKey = $"{albumArtist ?? artist}\u001f{album}";
                var albumId = album is null ? 0 : albums.TryGetValue(albumKey, out var known) ? known : albums[albumKey] = albums.Count + 1;
                return new Song(index + 1, path, title ?? Path.GetFileNameWithoutExtension(path), artist, album, albumId,
                    Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
            }).ToList();
    }

    /// <summary>The DMAP element of one requested song field; null for fields it has not.</summary>
    private static byte[]? Field(string field, Song song) => field switch
    {
        "dmap.itemid" => Int("miid", song.Id),
        "dmap.itemname" => Text("minm", song.Title),
        "daap.songartist" when song.Artist is not null => Text("asar", song.Artist),
        "daap.songalbum" when song.Album is not null => Text("asal", song.Album),
        "daap.songalbumid" when song.AlbumId > 0 => Element("asai", BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(song.AlbumId))),
        "daap.songformat" => Text("asfm", song.Format),
        _ => null,
    };

    private static IResult Dmap(byte[] body) => Results.Bytes(body, "application/x-dmap-tagged");

    private static byte[] Element(string code, byte[] value)
    {
        var element = new byte[8 + value.Length];
        Encoding.ASCII.GetBytes(code, element);
        BinaryPrimitives.WriteInt32BigEndian(element.AsSpan(4), value.Length);
        value.CopyTo(element, 8);
        return element;
    }

    private static byte[] Container(string code, params byte[][] children) => Element(code, children.SelectMany(c => c).ToArray());

    private static byte[] Int(string code, int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return Element(code, bytes);
    }

    private static byte[] Text(string code, string value) => Element(code, Encoding.UTF8.GetBytes(value));
}
