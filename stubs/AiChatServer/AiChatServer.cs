// Stand-in for an Ollama server (POST /api/generate, "stream": false) and an OpenAI-compatible
// endpoint (POST /v1/chat/completions), which cannot be had on this machine. It answers the
// playlist-notes prompt of OllamaPlaylistCurationProvider: it reads the JSON after "Context:" in
// the prompt and writes the description and hints from the playlist's name, seeds, tracks, genres
// and moods. It answers the prompt-to-playlist prompt (PromptToPlaylistPromptBuilder) with a plan
// built from the vocabulary terms the listener's words name, and the metadata-suggestion prompt
// (TrackMetadataSuggestionPrompt) with moods, instruments and themes worked out from the track's
// genres and title, and the playlist-matching prompts (PlaylistMatchingPrompt) with the seed
// styles each track's genres name. It answers the Expand Library discovery prompt
// (LibraryExpansionDiscoveryPrompt) with artists and albums of the styles its seeds, playlist
// name and albums name, from a small table of records, leaving out what the library's known
// items hold. Start it with --urls
// http://127.0.0.1:11434 and point UserPreferences.OllamaBaseUrl at that address, or
// OpenAiCompatibleBaseUrl at that address followed by /v1.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelvaZo.Stubs.AiChat;

public static class AiChatServer
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapPost("/api/generate", (GenerateRequest request) => Results.Json(new
        {
            model = request.Model,
            created_at = DateTime.UtcNow,
            response = Compose(request.Prompt ?? string.Empty),
            done = true,
        }));
        // The last user message is the prompt; the reply is the one choice's message content.
        app.MapPost("/v1/chat/completions", (ChatRequest request) =>
        {
            var content = Compose(request.Messages?.LastOrDefault(m => m.Role == "user")?.Content ?? string.Empty);
            return Results.Json(new
            {
                id = $"chatcmpl-{Guid.NewGuid():N}",
                model = request.Model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
                usage = new { total_tokens = content.Length / 4 },
            });
        });
        return app;
    }

    /// <summary>An empty object when the prompt carries no context to write about.</summary>
    public static string Compose(string prompt)
    {
        if (prompt.Contains("Do not recommend artists already listed in knownLibraryArtists.", StringComparison.Ordinal))
            return ComposeLibraryExpansionDiscovery(prompt);
        if (prompt.StartsWith("Classify musical style", StringComparison.Ordinal)
            || prompt.StartsWith("Review these borderline tracks", StringComparison.Ordinal))
            return ComposePlaylistMatching(prompt);
        if (prompt.Contains("Library vocabulary:", StringComparison.Ordinal))
            return ComposePlaylistPlan(prompt);
        if (prompt.Contains("Return only JSON of this shape:", StringComparison.Ordinal) && prompt.Contains("}. Track:", StringComparison.Ordinal))
            return ComposeMetadataSuggestion(prompt);
        if (ContextOf(prompt) is not { } context)
            return "{}";
        var name = (string?)context["playlistName"] ?? "This playlist";
        var tracks = Strings(context["tracks"], t => ((string?)t?["title"], (string?)t?["artist"]));
        var genres = Strings(context["topGenres"], g => (string?)g);
        var moods = Strings(context["topMoods"], m => (string?)m);
        var seeds = Strings(context["seeds"], s => (string?)s?["value"]);
        if (tracks.Count == 0)
            return "{}";

        // The artist with the most tracks leads; the first and last tracks frame the sequence.
        var lead = tracks.GroupBy(t => t.Item2).OrderByDescending(g => g.Count()).First().Key;
        var style = genres.Count > 0 ? string.Join(" and ", genres.Take(2)) : "mixed";
        var description = $"{name} gathers {tracks.Count} {style} tracks, led by {lead}. "
            + $"It opens with \"{tracks[0].Item1}\" and closes on \"{tracks[^1].Item1}\"."
            + (seeds.Count > 0 ? $" Built around {string.Join(", ", seeds)}." : string.Empty);
        var hints = new List<string> { $"{(moods.Count > 0 ? moods[0] + " " : string.Empty)}{genres.FirstOrDefault() ?? lead} Mix" };
        hints.AddRange(tracks.Select(t => t.Item2).Distinct().Take(3).Select(artist => $"Keep the {artist} tracks apart"));
        return JsonSerializer.Serialize(new { description, curationHints = hints });
    }

    /// <summary>
    /// The artists, genres and moods the listener's words name become seeds (artists at most
    /// three); any term named becomes an exclusion when "no", "not", "without" or "avoid" stands
    /// before it in the same clause, and a required filter (besides a seed) when "only" or "must"
    /// does; a decade ("90s", "1980s") becomes the era, "N songs" the result limit, "studio" or
    /// "no live" and "best of" or "hits" their flags. An empty object when the words name nothing
    /// the library has.
    /// </summary>
    public static string ComposePlaylistPlan(string prompt)
    {
        var listenerAt = prompt.IndexOf("Listener prompt:", StringComparison.Ordinal);
        var vocabularyAt = prompt.IndexOf("Library vocabulary:", StringComparison.Ordinal);
        if (listenerAt < 0 || listenerAt > vocabularyAt
            || JsonNode.Parse(prompt[(vocabularyAt + "Library vocabulary:".Length)..]) is not JsonObject vocabulary)
            return "{}";
        var words = prompt[(listenerAt + "Listener prompt:".Length)..vocabularyAt].Trim().Trim('"');
        List<string> Named(string facet, string how) =>
            Strings(vocabulary[facet], v => (string?)v).Where(term => Mention(words, term!) == how).ToList()!;

        List<string> Wanted(string facet) => Named(facet, "seed").Concat(Named(facet, "require")).ToList();
        var seeds = Wanted("topArtists").Take(3).Select(v => new { type = "artist", value = v })
            .Concat(Wanted("genres").Select(v => new { type = "genre", value = v }))
            .Concat(Wanted("moods").Select(v => new { type = "mood", value = v })).ToList();
        var decade = Regex.Match(words, @"\b(19|20)?(\d)0'?s\b", RegexOptions.IgnoreCase);
        int? eraStart = decade.Success
            ? int.Parse((decade.Groups[1].Success ? decade.Groups[1].Value : decade.Groups[2].Value[0] >= '3' ? "19" : "20") + decade.Groups[2].Value + "0")
            : null;
        var count = Regex.Match(words, @"\b(\d+) (songs|tracks)\b", RegexOptions.IgnoreCase);
        var plan = new JsonObject
        {
            ["suggestedName"] = string.Join(" ", seeds.Take(2).Select(s => s.value).Append(decade.Success ? decade.Value : null)
                .Where(v => v is not null)) + " Mix",
            ["interpretation"] = $"Music around {(seeds.Count > 0 ? string.Join(", ", seeds.Select(s => s.value)) : "the named styles")}"
                + (eraStart is null ? "" : $" from {eraStart}-{eraStart + 9}") + ".",
            ["seeds"] = JsonSerializer.SerializeToNode(seeds),
            ["requiredLanguage"] = Named("languages", "require").FirstOrDefault(),
            ["eraStartYear"] = eraStart,
            ["eraEndYear"] = eraStart + 9,
            ["requireTopTracksOnly"] = Regex.IsMatch(words, @"\b(best of|greatest hits|hits)\b", RegexOptions.IgnoreCase),
            ["excludeLiveTracks"] = Regex.IsMatch(words, @"\b(studio|no live)\b", RegexOptions.IgnoreCase),
            ["resultLimit"] = count.Success ? int.Parse(count.Groups[1].Value) : 60,
            ["minSimilarityThreshold"] = 40,
            ["weights"] = null,
        };
        var named = seeds.Count > 0 || eraStart is not null;
        foreach (var (facet, field) in new[] { ("genres", "Genres"), ("subgenres", "Subgenres"), ("moods", "Moods"),
                     ("themes", "Themes"), ("instruments", "Instruments"), ("vocalTypes", "VocalTypes"),
                     ("productionStyles", "ProductionStyles") })
        {
            foreach (var (how, prefix) in new[] { ("require", "required"), ("exclude", "excluded") })
            {
                var terms = Named(facet, how);
                named |= terms.Count > 0;
                if (how == "require" || facet is not ("vocalTypes" or "productionStyles"))
                    plan[prefix + field] = JsonSerializer.SerializeToNode(terms);
            }
        }
        return named ? plan.ToJsonString() : "{}";
    }

    /// <summary>The moods and instruments a style named in a genre or subgenre brings.</summary>
    private static readonly Dictionary<string, (string[] Moods, string[] Instruments)> Styles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["rock"] = (["energetic"], ["electric guitar", "bass guitar", "drums"]),
        ["metal"] = (["aggressive", "intense"], ["distorted guitar", "drums"]),
        ["punk"] = (["rebellious"], ["electric guitar", "drums"]),
        ["pop"] = (["upbeat"], ["synthesizer", "drums"]),
        ["jazz"] = (["smooth"], ["saxophone", "double bass", "piano"]),
        ["blues"] = (["melancholic"], ["guitar", "harmonica"]),
        ["classical"] = (["majestic"], ["strings", "piano"]),
        ["folk"] = (["warm"], ["acoustic guitar"]),
        ["country"] = (["nostalgic"], ["acoustic guitar", "fiddle"]),
        ["electronic"] = (["hypnotic"], ["synthesizer", "drum machine"]),
        ["techno"] = (["hypnotic", "driving"], ["drum machine", "synthesizer"]),
        ["house"] = (["danceable"], ["drum machine", "synthesizer"]),
        ["ambient"] = (["calm", "dreamy"], ["synthesizer"]),
        ["hop"] = (["confident"], ["drum machine", "sampler"]),
        ["soul"] = (["soulful"], ["bass guitar", "horns"]),
        ["funk"] = (["groovy"], ["bass guitar", "horns"]),
        ["reggae"] = (["laid-back"], ["bass guitar", "organ"]),
    };

    /// <summary>
    /// Reads the track after "Track:". Each word of its genres and subgenres that names a style
    /// brings that style's moods and instruments (confidence 60); the title's words of four or
    /// more letters become themes (confidence 40). Only the lists the prompt's shape asks for are
    /// filled, nothing the track already has is named again, and a list holds at most five.
    /// </summary>
    public static string ComposeMetadataSuggestion(string prompt)
    {
        var shapeAt = prompt.IndexOf("Return only JSON of this shape:", StringComparison.Ordinal);
        var trackAt = prompt.IndexOf("}. Track:", shapeAt, StringComparison.Ordinal);
        if (JsonNode.Parse(prompt[(trackAt + "}. Track:".Length)..]) is not JsonObject track)
            return "{}";
        var shape = prompt[shapeAt..trackAt];
        var styles = Strings(track["genres"], g => (string?)g).Concat(Strings(track["subgenres"], g => (string?)g))
            .SelectMany(g => Regex.Split(g!, @"[^\p{L}]+")).Where(Styles.ContainsKey).Select(w => Styles[w]).ToList();
        var titleWords = Regex.Matches((string?)track["title"] ?? "", @"\p{L}{4,}").Select(m => m.Value.ToLowerInvariant())
            .Where(w => w is not ("with" or "from" or "that" or "this" or "your" or "into" or "over" or "when" or "what" or "have"));
        var answer = new JsonObject();
        void Fill(string list, string existing, IEnumerable<string> names, int confidence)
        {
            if (!shape.Contains($"\"{list}\":", StringComparison.Ordinal))
                return;
            var has = Strings(track[existing], e => (string?)e);
            answer[list] = JsonSerializer.SerializeToNode(names.Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => !has.Contains(n, StringComparer.OrdinalIgnoreCase)).Take(5)
                .Select(name => new { name, confidence }));
        }
        Fill("moods", "existingMoods", styles.SelectMany(s => s.Moods), 60);
        Fill("themes", "existingThemes", titleWords, 40);
        Fill("instruments", "existingInstruments", styles.SelectMany(s => s.Instruments), 60);
        return answer.ToJsonString();
    }

    /// <summary>Two records of each style, as a model knows them: an artist with an entry track, and an album.</summary>
    private static readonly Dictionary<string, (string Artist, string Album, string Track)[]> Records = new(StringComparer.OrdinalIgnoreCase)
    {
        ["rock"] = [("Television", "Marquee Moon", "See No Evil"), ("Wire", "Pink Flag", "Ex Lion Tamer")],
        ["metal"] = [("Sleep", "Holy Mountain", "Dragonaut"), ("Mastodon", "Leviathan", "Blood and Thunder")],
        ["punk"] = [("Wipers", "Youth of America", "No Fair"), ("Minutemen", "Double Nickels on the Dime", "History Lesson – Part II")],
        ["pop"] = [("Robyn", "Body Talk", "Dancing on My Own"), ("Carly Rae Jepsen", "Emotion", "Run Away with Me")],
        ["jazz"] = [("Alice Coltrane", "Journey in Satchidananda", "Shiva-Loka"), ("Yusef Lateef", "Eastern Sounds", "The Plum Blossom")],
        ["blues"] = [("Junior Kimbrough", "All Night Long", "All Night Long"), ("R.L. Burnside", "Too Bad Jim", "Old Black Mattie")],
        ["classical"] = [("Arvo Pärt", "Tabula Rasa", "Fratres"), ("Henryk Górecki", "Symphony No. 3", "Lento e largo")],
        ["folk"] = [("Vashti Bunyan", "Just Another Diamond Day", "Diamond Day"), ("Bert Jansch", "Bert Jansch", "Needle of Death")],
        ["country"] = [("Townes Van Zandt", "Our Mother the Mountain", "Kathleen"), ("Gillian Welch", "Time (The Revelator)", "Everything Is Free")],
        ["electronic"] = [("Boards of Canada", "Music Has the Right to Children", "Roygbiv"), ("Four Tet", "Rounds", "Hands")],
        ["techno"] = [("Basic Channel", "BCD", "Phylyps Trak"), ("Robert Hood", "Minimal Nation", "Minus")],
        ["house"] = [("Larry Heard", "Amnesia", "Can You Feel It"), ("Moodymann", "Silentintroduction", "Sunday Morning")],
        ["ambient"] = [("Harold Budd", "The Pearl", "Late October"), ("Hiroshi Yoshimura", "Music for Nine Post Cards", "Clouds")],
        ["hop"] = [("Madvillain", "Madvillainy", "Accordion"), ("Digable Planets", "Blowout Comb", "The May 4th Movement")],
        ["soul"] = [("Shuggie Otis", "Inspiration Information", "Strawberry Letter 23"), ("Syl Johnson", "Is It Because I'm Black", "Is It Because I'm Black")],
        ["funk"] = [("The Meters", "Rejuvenation", "Hey Pocky A-Way"), ("Funkadelic", "Maggot Brain", "Can You Get to That")],
        ["reggae"] = [("Augustus Pablo", "King Tubbys Meets Rockers Uptown", "Keep On Dubbing"), ("The Congos", "Heart of the Congos", "Fisherman")],
    };

    /// <summary>
    /// Reads the context after "Context:" of the Expand Library discovery prompt
    /// (LibraryExpansionDiscoveryPrompt). Each word of a seed value, the playlist name or a sample
    /// track's album that names a style is a cue for it; per style, most cues first, its first
    /// record's artist becomes an artist recommendation and its second record's album an album
    /// one, unless the known library items hold them (at most two of each). Confidence grows with
    /// the cues (40 + 15 each, at most 90). No style named gives an empty list.
    /// </summary>
    public static string ComposeLibraryExpansionDiscovery(string prompt)
    {
        if (ContextOf(prompt) is not { } context)
            return "{}";
        var name = (string?)context["playlistName"] ?? string.Empty;
        var knownArtists = Strings(context["knownLibraryArtists"], a => (string?)a);
        var knownAlbums = Strings(context["knownLibraryAlbums"], a => (string?)a);
        var samples = Strings(context["sampleTracks"], t => ((string?)t?["title"], (string?)t?["artist"], (string?)t?["album"]));
        var cues = Strings(context["seeds"], s => (string?)s?["value"]).Select(v => (Text: v!, Label: $"seed {v}"))
            .Append((Text: name, Label: $"playlist name \"{name}\""))
            .Concat(samples.Select(t => (Text: t.Item3 ?? "", Label: $"album {t.Item3}")))
            .SelectMany(cue => Regex.Split(cue.Text, @"[^\p{L}]+").Where(Records.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(style => (Style: style.ToLowerInvariant(), cue.Label)))
            .GroupBy(cue => cue.Style).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).ToList();
        var sample = samples.FirstOrDefault();
        bool Known(List<string?> known, string value) => known.Contains(value, StringComparer.OrdinalIgnoreCase);

        var recommendations = new List<object>();
        int artists = 0, albums = 0;
        foreach (var style in cues)
        {
            var (artist, _, track) = Records[style.Key][0];
            var (albumArtist, album, _) = Records[style.Key][1];
            var labels = style.Select(c => c.Label).Distinct().ToList();
            var moods = string.Join(", ", Styles.TryGetValue(style.Key, out var s) ? s.Moods : []);
            object Recommendation(string type, string who, string? title, string? entry, string explanation) => new
            {
                recommendationType = type, artistName = who, albumTitle = title,
                normalizedConfidence = Math.Min(90, 40 + 15 * labels.Count), supportingSignalCount = Math.Min(12, labels.Count),
                recommendedTrackTitle = entry, descriptorSummary = moods.Length > 0 ? $"{style.Key}, {moods}" : style.Key,
                seedSummary = $"From the {string.Join(", ", labels.Take(3))}", explanation,
            };
            var beside = sample.Item1 is null ? "" : $", beside {sample.Item2}'s \"{sample.Item1}\" in {name}";
            if (artists < 2 && !Known(knownArtists, artist))
            {
                artists++;
                recommendations.Add(Recommendation("artist", artist, null, track, $"{artist} plays the {style.Key} this playlist points to{beside}; the library holds nothing by them yet."));
            }
            if (albums < 2 && !Known(knownAlbums, album))
            {
                albums++;
                recommendations.Add(Recommendation("album", albumArtist, album, null, $"{album} by {albumArtist} is {style.Key} the library lacks{beside}."));
            }
        }
        return JsonSerializer.Serialize(new { recommendations });
    }

    /// <summary>
    /// The playlist-matching prompts (PlaylistMatchingPrompt) in their {"tracks":[…]} shape. A
    /// track's style words are the words of its genres and subgenres, or, when it has none, those
    /// of its artist's other tracks in the batch; a seed style fits when all its words are among
    /// them. Classification labels each track with the seed styles that fit (at most three, none
    /// when it has no style words); the review keeps a track that some seed style fits (adjustment
    /// 5 a fitting style, at most 10) or that has no style words (0), and rejects the rest.
    /// </summary>
    public static string ComposePlaylistMatching(string prompt)
    {
        if (ContextOf(prompt) is not { } context)
            return "{}";
        static string[] Words(string? text) => Regex.Split((text ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).ToArray();
        var seedStyles = Strings(context["seedStyles"], s => (string?)s).Select(s => (Name: s!, Words: Words(s))).Where(s => s.Words.Length > 0).ToList();
        var tracks = (context["tracks"] as JsonArray ?? []).OfType<JsonObject>().Select(t => (Id: (int?)t["id"], Artist: (string?)t["artist"] ?? "",
            Words: Strings(t["genres"], g => (string?)g).Concat(Strings(t["subgenres"], g => (string?)g)).SelectMany(Words).ToHashSet())).ToList();
        var byArtist = tracks.GroupBy(t => t.Artist, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.SelectMany(t => t.Words).ToHashSet(), StringComparer.OrdinalIgnoreCase);
        var review = prompt.StartsWith("Review", StringComparison.Ordinal);
        var answers = new JsonArray();
        foreach (var track in tracks.Where(t => t.Id is not null))
        {
            var words = track.Words.Count > 0 ? track.Words : byArtist[track.Artist];
            var fits = seedStyles.Where(s => s.Words.All(words.Contains)).Select(s => s.Name).ToList();
            answers.Add(review
                ? new JsonObject { ["id"] = track.Id, ["include"] = fits.Count > 0 || words.Count == 0, ["adjustment"] = Math.Min(10, 5 * fits.Count) }
                : new JsonObject { ["id"] = track.Id, ["styles"] = JsonSerializer.SerializeToNode(fits.Take(3)) });
        }
        return new JsonObject { ["tracks"] = answers }.ToJsonString();
    }

    /// <summary>How the words name <paramref name="term"/> (whole words, any case), or null when they don't.</summary>
    private static string? Mention(string words, string term)
    {
        var match = Regex.Match(words, $@"\b{Regex.Escape(term)}\b", RegexOptions.IgnoreCase);
        if (!match.Success)
            return null;
        var clause = words[(match.Index == 0 ? 0 : words.LastIndexOfAny([',', '.', ';'], match.Index - 1) + 1)..match.Index];
        return Regex.IsMatch(clause, @"\b(no|not|without|avoid)\b", RegexOptions.IgnoreCase) ? "exclude"
            : Regex.IsMatch(clause, @"\b(only|must)\b", RegexOptions.IgnoreCase) ? "require" : "seed";
    }

    /// <summary>The JSON object after the prompt's "Context:" label, or null when it has none.</summary>
    private static JsonObject? ContextOf(string prompt)
    {
        var at = prompt.IndexOf("Context:", StringComparison.Ordinal);
        return at < 0 ? null : JsonNode.Parse(prompt[(at + "Context:".Length)..]) as JsonObject;
    }

    private static List<T> Strings<T>(JsonNode? array, Func<JsonNode?, T> select) =>
        (array as JsonArray ?? []).Select(select).Where(v => v is not null).ToList();

    public sealed record GenerateRequest(string? Model, string? Prompt);

    public sealed record ChatRequest(string? Model, List<ChatMessage>? Messages);

    public sealed record ChatMessage(string? Role, string? Content);
}
