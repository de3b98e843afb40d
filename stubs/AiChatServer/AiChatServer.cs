// Stand-in for an Ollama server (POST /api/generate, "stream": false), which cannot be had on
// this machine. It answers the playlist-notes prompt of OllamaPlaylistCurationProvider: it reads
// the JSON after "Context:" in the prompt and writes the description and hints from the
// playlist's name, seeds, tracks, genres and moods. Start it with --urls http://127.0.0.1:11434
// and point UserPreferences.OllamaBaseUrl at that address.
using System.Text.Json;
using System.Text.Json.Nodes;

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
        return app;
    }

    /// <summary>An empty object when the prompt carries no context to write about.</summary>
    public static string Compose(string prompt)
    {
        var at = prompt.IndexOf("Context:", StringComparison.Ordinal);
        if (at < 0 || JsonNode.Parse(prompt[(at + "Context:".Length)..]) is not JsonObject context)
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

    private static List<T> Strings<T>(JsonNode? array, Func<JsonNode?, T> select) =>
        (array as JsonArray ?? []).Select(select).Where(v => v is not null).ToList();

    public sealed record GenerateRequest(string? Model, string? Prompt);
}
