// Stand-in for the web services behind metadata enrichment, the artist-name lookup and Last.fm
// scrobbling, which cannot be reached from this machine: Last.fm, Discogs, TheAudioDB and
// MusicBrainz. It answers only the calls the desktop app makes, from a catalogue read at start
// (--catalogue, a JSON file: the keys it accepts, the Last.fm account, and the artists, albums and
// tracks with their tags, genres, years and ids), and records the plays scrobbled to it. One server
// holds the four under their own paths; Hosting points each HTTP client at it by an environment
// variable (here for --urls http://127.0.0.1:57210):
//   PELVAZO_LASTFM_API_BASE_URL and PELVAZO_LASTFM_SCROBBLING_BASE_URL = http://127.0.0.1:57210/lastfm/2.0/
//     GET ?method=track.getInfo (LastFmEnricher), chart.getTopTracks (the settings' key test); signed POSTs auth.getToken, auth.getSession,
//     user.getInfo (LastFmAccountSessionService), track.updateNowPlaying and track.scrobble
//     (LastFmScrobblingService)
//   PELVAZO_DISCOGS_API_BASE_URL = http://127.0.0.1:57210/discogs/: GET database/search (DiscogsEnricher)
//   PELVAZO_THEAUDIODB_API_BASE_URL = http://127.0.0.1:57210/theaudiodb/api/v1/json/:
//     GET {key}/searchtrack.php and {key}/track-mb-id.php (TheAudioDbEnricher), {key}/search.php (the settings' key test)
//   PELVAZO_MUSICBRAINZ_API_BASE_URL = http://127.0.0.1:57210/musicbrainz/ws/2/:
//     GET artist/?query= (the artist-name corrections' lookup)
//   GET /scrobbles lists the plays received so far (the stand-in's own route).
// Nobody can sign in to Last.fm here: a token the stand-in handed out counts as authorized by the
// catalogue's account, and auth.getSession opens a session for that account with it once.
//   dotnet run --project stubs/MetadataApiServer -- --catalogue catalogue.json --urls http://127.0.0.1:57210
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace PelvaZo.Stubs.MetadataApi;

/// <summary>What the stand-in knows: the keys it accepts, the Last.fm account and the music.</summary>
public sealed record Catalogue(CatalogueKeys Keys, LastFmAccount LastFmAccount, List<CatalogueArtist>? Artists = null,
    List<CatalogueAlbum>? Albums = null, List<CatalogueTrack>? Tracks = null);

public sealed record CatalogueKeys(string LastFmApiKey, string LastFmSharedSecret, string DiscogsToken, string TheAudioDbKey);

/// <summary>The account every Last.fm session belongs to; Registered is its sign-up time in Unix seconds.</summary>
public sealed record LastFmAccount(string Name, long Registered);

public sealed record CatalogueArtist(string Name, string Mbid, string? Country = null, string? Disambiguation = null,
    List<string>? Aliases = null);

/// <summary>A release as Discogs lists it.</summary>
public sealed record CatalogueAlbum(string Artist, string Title, int? Year = null, List<string>? Genres = null,
    List<string>? Styles = null);

/// <summary>A recording: its Last.fm tags, and the one genre, mood and style TheAudioDB gives.</summary>
public sealed record CatalogueTrack(string Artist, string Title, string? Album = null, string? Mbid = null,
    List<CatalogueTag>? Tags = null, string? Genre = null, string? Mood = null, string? Style = null);

public sealed record CatalogueTag(string Name, int Count);

public sealed record Scrobble(string Artist, string Track, string? Album, long Timestamp, int? Duration);

public static class MetadataApiServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>Serves <paramref name="catalogue"/>, else the JSON file that --catalogue names.</summary>
    public static WebApplication Build(string[] args, Catalogue? catalogue = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        catalogue ??= JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(app.Configuration["catalogue"]
            ?? throw new ArgumentException("Name the catalogue: --catalogue <file.json>.")), Json)!;
        var keys = catalogue.Keys;
        var lastFm = new LastFm(catalogue);

        app.MapGet("/lastfm/2.0", (HttpRequest request) => lastFm.Read(Parameters(request.Query)));
        app.MapPost("/lastfm/2.0", async (HttpRequest request) => lastFm.Write(Parameters(await request.ReadFormAsync())));
        app.MapGet("/scrobbles", () => Results.Json(lastFm.Scrobbles.ToArray(), Json));

        // The releases of the artist whose title is the one asked for (any, when none is).
        app.MapGet("/discogs/database/search", (HttpRequest request, string? artist,
            [FromQuery(Name = "release_title")] string? releaseTitle, [FromQuery(Name = "per_page")] int? perPage) =>
        {
            if (request.Headers.Authorization.ToString() != $"Discogs token={keys.DiscogsToken}")
                return Results.Json(new { message = "You must authenticate to access this resource." }, statusCode: 401);
            var releases = (catalogue.Albums ?? []).Where(a => Same(a.Artist, artist)
                && (string.IsNullOrWhiteSpace(releaseTitle) || Same(a.Title, releaseTitle))).ToList();
            return Results.Json(new
            {
                pagination = new { page = 1, items = releases.Count },
                results = releases.Take(perPage is > 0 ? perPage.Value : 50).Select(a => new
                {
                    type = "release", title = $"{a.Artist} - {a.Title}", year = a.Year?.ToString(CultureInfo.InvariantCulture),
                    genre = a.Genres ?? [], style = a.Styles ?? [],
                }),
            });
        });

        app.MapGet("/theaudiodb/api/v1/json/{key}/searchtrack.php", (string key, string? s, string? t) =>
            AudioDbTracks(key, track => Same(track.Artist, s) && Same(track.Title, t)));
        app.MapGet("/theaudiodb/api/v1/json/{key}/track-mb-id.php", (string key, string? i) =>
            AudioDbTracks(key, track => track.Mbid is not null && Same(track.Mbid, i)));
        // The artists of that name.
        app.MapGet("/theaudiodb/api/v1/json/{key}/search.php", (string key, string? s) =>
        {
            if (key != keys.TheAudioDbKey) return Results.StatusCode(401);
            var found = (catalogue.Artists ?? []).Where(a => Same(a.Name, s)).Select(a => new { strArtist = a.Name }).ToList();
            return Results.Json(new { artists = found.Count > 0 ? found : null });
        });
        IResult AudioDbTracks(string key, Func<CatalogueTrack, bool> match)
        {
            if (key != keys.TheAudioDbKey) return Results.StatusCode(401);
            var found = (catalogue.Tracks ?? []).Where(match).Select(t => new
            {
                strTrack = t.Title, strArtist = t.Artist, strAlbum = t.Album, strMusicBrainzID = t.Mbid,
                strGenre = t.Genre, strMood = t.Mood, strStyle = t.Style,
            }).ToList();
            return Results.Json(new { track = found.Count > 0 ? found : null });
        }

        // A Lucene query, as the lookup sends it: the name as a phrase, perhaps after "artist:".
        app.MapGet("/musicbrainz/ws/2/artist", (string? query, int? limit) =>
        {
            var name = Regex.Replace(Regex.Replace((query ?? string.Empty).Trim(), "^artist:", string.Empty,
                RegexOptions.IgnoreCase), "^\"(.*)\"$", "$1").Replace("\\\"", "\"").Replace("\\\\", "\\");
            var found = (catalogue.Artists ?? []).Select(a => (Artist: a, Score: Score(a, name))).Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score).ThenBy(x => x.Artist.Name, StringComparer.Ordinal).ToList();
            return Results.Json(new
            {
                created = DateTime.UtcNow, count = found.Count, offset = 0,
                artists = found.Take(limit is > 0 ? limit.Value : 25).Select(x => new
                {
                    id = x.Artist.Mbid, score = x.Score, name = x.Artist.Name,
                    country = x.Artist.Country, disambiguation = x.Artist.Disambiguation,
                }),
            });
        });
        return app;
    }

    /// <summary>
    /// 100 for the artist's own name and 90 for one of its aliases, spelt alike but for case, accents,
    /// spaces and punctuation; 50 when each of the query's words is one of the name's; else 0.
    /// </summary>
    private static int Score(CatalogueArtist artist, string query)
    {
        var key = Key(query);
        if (key.Length == 0) return 0;
        if (Key(artist.Name) == key) return 100;
        if ((artist.Aliases ?? []).Any(alias => Key(alias) == key)) return 90;
        var words = Words(artist.Name);
        return Words(query).All(words.Contains) ? 50 : 0;
    }

    private static string Key(string text) => string.Concat(Words(text));

    private static List<string> Words(string text) => Regex.Split(
        new string(text.Normalize(NormalizationForm.FormKD).Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray())
            .ToLowerInvariant(), @"\s+").Where(w => w.Length > 0).ToList();

    private static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, string> Parameters(IEnumerable<KeyValuePair<string, StringValues>> values) =>
        values.ToDictionary(p => p.Key, p => p.Value.ToString(), StringComparer.Ordinal);

    /// <summary>
    /// The Last.fm calls: reads with the API key, and writes signed with the shared secret, those of
    /// an account under a session key that auth.getSession handed out.
    /// </summary>
    private sealed class LastFm(Catalogue catalogue)
    {
        private readonly ConcurrentDictionary<string, bool> _tokens = new();
        private readonly ConcurrentDictionary<string, bool> _sessions = new();

        public ConcurrentQueue<Scrobble> Scrobbles { get; } = new();

        public IResult Read(Dictionary<string, string> p)
        {
            if (p.GetValueOrDefault("api_key") != catalogue.Keys.LastFmApiKey)
                return Error(p, 10, "Invalid API key - You must be granted a valid key by last.fm");
            if (Same(p.GetValueOrDefault("method"), "chart.getTopTracks"))
                return TopTracks(p);
            if (!Same(p.GetValueOrDefault("method"), "track.getInfo"))
                return Error(p, 3, "Invalid Method - No method with that name in this package");
            var track = (catalogue.Tracks ?? []).FirstOrDefault(t =>
                Same(t.Artist, p.GetValueOrDefault("artist")) && Same(t.Title, p.GetValueOrDefault("track")));
            if (track is null) return Error(p, 6, "Track not found");
            return Results.Json(new
            {
                track = new
                {
                    name = track.Title, mbid = track.Mbid, artist = new { name = track.Artist },
                    album = track.Album is null ? null : new { title = track.Album },
                    toptags = new { tag = (track.Tags ?? []).Select(t => new { name = t.Name, count = t.Count }) },
                },
            });
        }

        /// <summary>The catalogue's first tracks, limit (50 unless given) of them.</summary>
        private IResult TopTracks(Dictionary<string, string> p)
        {
            var limit = int.TryParse(p.GetValueOrDefault("limit"), out var l) && l > 0 ? l : 50;
            return Results.Json(new
            {
                tracks = new
                {
                    track = (catalogue.Tracks ?? []).Take(limit).Select(t => new { name = t.Title, artist = new { name = t.Artist } }),
                },
            });
        }

        public IResult Write(Dictionary<string, string> p)
        {
            if (p.GetValueOrDefault("api_key") != catalogue.Keys.LastFmApiKey)
                return Error(p, 10, "Invalid API key - You must be granted a valid key by last.fm");
            if (p.GetValueOrDefault("api_sig") != Signature(p, catalogue.Keys.LastFmSharedSecret))
                return Error(p, 13, "Invalid method signature supplied");
            var method = p.GetValueOrDefault("method")?.ToLowerInvariant();
            if (method == "auth.gettoken")
            {
                var token = NewKey();
                _tokens[token] = true;
                return Results.Json(new { token });
            }
            if (method == "auth.getsession")
            {
                if (!_tokens.TryRemove(p.GetValueOrDefault("token") ?? string.Empty, out _))
                    return Error(p, 4, "Invalid authentication token supplied");
                var key = NewKey();
                _sessions[key] = true;
                return Results.Json(new { session = new { name = catalogue.LastFmAccount.Name, key, subscriber = 0 } });
            }
            if (!_sessions.ContainsKey(p.GetValueOrDefault("sk") ?? string.Empty))
                return Error(p, 9, "Invalid session key - Please re-authenticate");
            switch (method)
            {
                case "user.getinfo":
                    return Results.Json(new
                    {
                        user = new
                        {
                            name = catalogue.LastFmAccount.Name,
                            registered = new { unixtime = catalogue.LastFmAccount.Registered.ToString(CultureInfo.InvariantCulture) },
                        },
                    });
                case "track.updatenowplaying":
                    return Ok(new XElement("nowplaying", new XElement("track", p.GetValueOrDefault("track")),
                        new XElement("artist", p.GetValueOrDefault("artist"))));
                case "track.scrobble":
                    // The plays come numbered from [0]; each is echoed back in its place.
                    var plays = Enumerable.Range(0, 50).TakeWhile(i => p.ContainsKey($"timestamp[{i}]")).Select(i => new Scrobble(
                        p.GetValueOrDefault($"artist[{i}]") ?? string.Empty, p.GetValueOrDefault($"track[{i}]") ?? string.Empty,
                        p.GetValueOrDefault($"album[{i}]"), long.Parse(p[$"timestamp[{i}]"], CultureInfo.InvariantCulture),
                        int.TryParse(p.GetValueOrDefault($"duration[{i}]"), out var duration) ? duration : null)).ToList();
                    foreach (var play in plays) Scrobbles.Enqueue(play);
                    return Ok(new XElement("scrobbles", new XAttribute("accepted", plays.Count), new XAttribute("ignored", 0),
                        plays.Select(s => new XElement("scrobble", new XElement("track", s.Track), new XElement("artist", s.Artist),
                            new XElement("album", s.Album), new XElement("timestamp", s.Timestamp),
                            new XElement("ignoredMessage", new XAttribute("code", 0))))));
                default:
                    return Error(p, 3, "Invalid Method - No method with that name in this package");
            }
        }

        /// <summary>Every parameter but format, callback and the signature, name then value in name order, then the secret, MD5 in hex.</summary>
        private static string Signature(Dictionary<string, string> p, string secret) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(
            string.Concat(p.Where(x => x.Key is not ("format" or "callback" or "api_sig")).OrderBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => x.Key + x.Value)) + secret))).ToLowerInvariant();

        private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        private static IResult Ok(XElement body) =>
            Results.Text(new XElement("lfm", new XAttribute("status", "ok"), body).ToString(), "text/xml");

        /// <summary>JSON when the call asked for it with format=json, else XML.</summary>
        private static IResult Error(Dictionary<string, string> p, int code, string message)
        {
            var status = code switch { 6 => 404, 3 => 400, _ => 403 };
            return p.GetValueOrDefault("format") == "json"
                ? Results.Json(new { error = code, message }, statusCode: status)
                : Results.Text(new XElement("lfm", new XAttribute("status", "failed"),
                    new XElement("error", new XAttribute("code", code), message)).ToString(), "text/xml", statusCode: status);
        }
    }
}
