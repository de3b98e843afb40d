/*
 * Builds language-model prompts that either label track styles or review borderline tracks, each
 * ending with the seed styles and track metadata serialized as camel-cased JSON. It also parses
 * the replies back into per-track results. Both parsers cut out the outermost braces, require a
 * "tracks" array, and keep only entries whose integer id is in the caller's allowed set. Empty or
 * malformed replies yield an empty dictionary rather than an exception.
 */
using System.Text.Json;

namespace PelvaZo.Services.SimilarityEngine;

public sealed record PlaylistMatchingTrack(int Id, string Title, string Artist, string? Album, IReadOnlyList<string> Genres, IReadOnlyList<string> Subgenres, IReadOnlyList<string> Moods, double Score);

/// <summary>
/// When built by ParseReview, Adjustment lies within -10 to 10, and it is 0 if the reply gave no
/// usable value.
/// </summary>
public sealed record PlaylistAiVerdict(bool Include, int Adjustment);

public static class PlaylistMatchingPrompt
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string BuildStyles(IReadOnlyCollection<string> seedStyles, IReadOnlyList<PlaylistMatchingTrack> tracks)
        => "Classify musical style from the supplied metadata and artist context. Do not claim to have heard the audio. Return only JSON: {\"tracks\":[{\"id\":1,\"styles\":[\"specific musical style\"]}]}. Use at most three concise, specific genre or subgenre labels per track. Use an empty array when uncertain. Never infer style from title alone. Context: " + JsonSerializer.Serialize(new { seedStyles, tracks }, JsonOptions);

    public static string BuildReview(IReadOnlyCollection<string> seedStyles, IReadOnlyList<PlaylistMatchingTrack> tracks)
        => "Review these borderline tracks for fit with the seed styles. Use only the supplied metadata and artist context; do not claim to have heard the audio. Return only JSON: {\"tracks\":[{\"id\":1,\"include\":true,\"adjustment\":0}]}. Reject only clear style mismatches. adjustment is an integer from -10 to 10 for modest reranking; use 0 when uncertain. Context: " + JsonSerializer.Serialize(new { seedStyles, tracks }, JsonOptions);

    public static IReadOnlyDictionary<int, IReadOnlyList<string>> ParseStyles(string? response, IReadOnlyCollection<int> allowedIds)
    {
        var result = new Dictionary<int, IReadOnlyList<string>>();
        using var document = ParseJson(response);
        if (document is null || !TryGetTracks(document.RootElement, out var tracks)) return result;
        var allowed = allowedIds.ToHashSet();
        foreach (var item in tracks.EnumerateArray())
            if (TryGetId(item, allowed, out var id) && item.TryGetProperty("styles", out var styles) && styles.ValueKind == JsonValueKind.Array)
                result[id] = styles.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()?.Trim()).Where(x => !string.IsNullOrWhiteSpace(x) && x.Length <= 60).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).Cast<string>().ToList();
        return result;
    }

    public static IReadOnlyDictionary<int, PlaylistAiVerdict> ParseReview(string? response, IReadOnlyCollection<int> allowedIds)
    {
        var result = new Dictionary<int, PlaylistAiVerdict>();
        using var document = ParseJson(response);
        if (document is null || !TryGetTracks(document.RootElement, out var tracks)) return result;
        var allowed = allowedIds.ToHashSet();
        foreach (var item in tracks.EnumerateArray())
            if (TryGetId(item, allowed, out var id) && item.TryGetProperty("include", out var include) && include.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                // A missing, non-numeric or non-integer adjustment becomes 0, and integers are
                // clamped, so 25 gives 10 and 2.5 gives 0.
                var adjustment = item.TryGetProperty("adjustment", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? Math.Clamp(number, -10, 10) : 0;
                result[id] = new PlaylistAiVerdict(include.GetBoolean(), adjustment);
            }
        return result;
    }

    private static JsonDocument? ParseJson(string? response)
    {
        if (string.IsNullOrWhiteSpace(response)) return null;
        // Taking the span from the first '{' to the last '}' lets replies wrapped in prose parse,
        // so "Sure: {\"tracks\":[]} ok" is read as {"tracks":[]}.
        var start = response.IndexOf('{'); var end = response.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        // Invalid JSON inside that span gives null instead of throwing.
        try { return JsonDocument.Parse(response[start..(end + 1)]); } catch (JsonException) { return null; }
    }
    private static bool TryGetTracks(JsonElement root, out JsonElement tracks) { tracks = default; return root.ValueKind is JsonValueKind.Object && root.TryGetProperty("tracks", out tracks) && tracks.ValueKind == JsonValueKind.Array; }
    /// <summary>
    /// The id must be a JSON number that fits an int, so a string id such as "3" is rejected.
    /// </summary>
    private static bool TryGetId(JsonElement item, HashSet<int> allowed, out int id) { id = 0; return item.ValueKind is JsonValueKind.Object && item.TryGetProperty("id", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out id) && allowed.Contains(id); }
}
