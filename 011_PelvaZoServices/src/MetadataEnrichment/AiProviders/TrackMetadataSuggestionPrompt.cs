/*
 * Builds the prompt text for one AiMetadataSuggestionRequest and turns a model reply back into an
 * AiMetadataSuggestionResponse. Both directions share JsonOptions, so the track data is written
 * and the answer is read with web naming. Parse cleans names, confidences and counts, so callers
 * get at most five entries per list.
 */
using System.Text.Json;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment.AiProviders;

/// <summary>The prompt for AI metadata suggestions and the parsing of the model's JSON answer.</summary>
public static class TrackMetadataSuggestionPrompt
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, so the private
    /// records below read keys such as moods or vocals.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Asks only for the dimensions the request enables, and shows what the track already has.</summary>
    public static string Build(AiMetadataSuggestionRequest request)
    {
        // One JSON shape fragment is added per enabled dimension; with only moods and themes on,
        // the shape reads {"moods":[...],"themes":[...]}.
        var wanted = new List<string>();
        if (request.SuggestMoods) wanted.Add("\"moods\":[{\"name\":\"mood\",\"confidence\":0-100}]");
        if (request.SuggestThemes) wanted.Add("\"themes\":[{\"name\":\"lyrical theme\",\"confidence\":0-100}]");
        if (request.SuggestInstruments) wanted.Add("\"instruments\":[{\"name\":\"instrument\",\"confidence\":0-100}]");
        if (request.SuggestVocalCharacteristics) wanted.Add("\"vocals\":{\"gender\":\"male|female|mixed|none\",\"style\":\"vocal style\",\"prominence\":0-100}");
        if (request.SuggestProductionStyle) wanted.Add("\"production\":{\"style\":\"production style\",\"quality\":0-100}");
        return "Suggest music metadata for this track from what is known about the recording and the artist. " +
               "Do not claim to have heard the audio. Use at most five entries per list, and leave a list empty when unsure. " +
               "Return only JSON of this shape: {" + string.Join(",", wanted) + "}. Track: " +
               JsonSerializer.Serialize(new
               {
                   request.Title, request.Artist, request.Album, request.Year, request.Genres, request.Subgenres,
                   request.ExistingMoods, request.ExistingThemes, request.ExistingInstruments,
                   request.ExistingVocalGender, request.ExistingVocalStyle, request.ExistingProductionStyle,
               }, JsonOptions);
    }

    /// <summary>
    /// Reads the JSON object between the first '{' and the last '}', so prose or code fences
    /// around it are ignored. Null when there is no object or it holds no suggestion at all.
    /// </summary>
    public static AiMetadataSuggestionResponse? Parse(string text)
    {
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // For a reply of prose followed by a fenced object, the slice runs from the first brace to
        // the last. The check end <= start covers a reply with no closing brace or with one before
        // the opening brace.
        if (start < 0 || end <= start) return null;
        Answer? answer;
        // Malformed JSON or a value of the wrong shape, such as a list sent as an object, gives
        // null instead of an exception.
        try { answer = JsonSerializer.Deserialize<Answer>(text[start..(end + 1)], JsonOptions); }
        catch (JsonException) { return null; }
        if (answer is null) return null;

        // Drops blank names, trims, defaults a missing confidence to 50 and clamps it to 0 to 100.
        // It then keeps the first of any names equal ignoring case, up to five: " Calm " at 140
        // followed by "calm" becomes ("Calm", 100).
        static List<(string Name, int Confidence)> Clean(List<Entry>? entries) => (entries ?? [])
            .Where(e => !string.IsNullOrWhiteSpace(e.Name))
            .Select(e => (e.Name!.Trim(), Math.Clamp(e.Confidence ?? 50, 0, 100)))
            .DistinctBy(e => e.Item1, StringComparer.OrdinalIgnoreCase)
            .Take(5).ToList();
        // Vocals and production are kept when any of their fields is present; strings are trimmed,
        // but an empty string stays a value.
        var vocals = answer.Vocals is { } v && (v.Gender is not null || v.Style is not null || v.Prominence is not null)
            ? new EnrichedVocalCharacteristics(v.Gender?.Trim(), v.Style?.Trim(), ClampOrNull(v.Prominence))
            : null;
        var production = answer.Production is { } p && (p.Style is not null || p.Quality is not null)
            ? new EnrichedProductionStyle(p.Style?.Trim(), ClampOrNull(p.Quality))
            : null;
        var response = new AiMetadataSuggestionResponse(
            Clean(answer.Moods).Select(x => new EnrichedMood(x.Name, x.Confidence)).ToList(),
            Clean(answer.Themes).Select(x => new EnrichedTheme(x.Name, x.Confidence)).ToList(),
            Clean(answer.Instruments).Select(x => new EnrichedInstrument(x.Name, x.Confidence)).ToList(),
            vocals,
            production);
        return response.Moods.Count + response.Themes.Count + response.Instruments.Count == 0 && vocals is null && production is null
            ? null
            : response;
    }

    private static int? ClampOrNull(int? value) => value is null ? null : Math.Clamp(value.Value, 0, 100);

    private sealed record Entry(string? Name, int? Confidence);
    private sealed record Vocals(string? Gender, string? Style, int? Prominence);
    private sealed record Production(string? Style, int? Quality);
    private sealed record Answer(List<Entry>? Moods, List<Entry>? Themes, List<Entry>? Instruments, Vocals? Vocals, Production? Production);
}
