/*
 * Turns a listener's playlist request into a prompt for a language model, and turns the model's
 * reply back into a structured playlist response. Build serialises the library vocabulary to JSON
 * and embeds it in a fixed instruction block, together with a weights example and the escaped
 * listener prompt. Parse works on the raw reply: it drops reasoning blocks, cuts out the outermost
 * JSON object and deserialises it into private nullable DTOs. It then normalises the strings and
 * lists before copying them into the domain response. Both methods are stateless and share one
 * JsonOptions instance, so they can be called in any order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists.AiProviders;

/// <summary>	Shared prompt builder and response parser used by every prompt-to-playlist provider. </summary>
public static class PromptToPlaylistPromptBuilder
{
	/// <summary>
	/// strictOutput changes two phrases in the prompt: the note on whether fields are required, and
	/// the rule for a prompt with no musical signal (every field present and empty, instead of a
	/// bare {}). The vocabulary keys are written explicitly in camelCase so they match the names
	/// the rules refer to.
	/// </summary>
	public static string Build(AiPromptToPlaylistRequest request, bool strictOutput = false)
	{
		var vocabulary = request.Vocabulary;
		var vocabularyJson = JsonSerializer.Serialize(new
		{
			genres = vocabulary.Genres,
			subgenres = vocabulary.Subgenres,
			moods = vocabulary.Moods,
			themes = vocabulary.Themes,
			instruments = vocabulary.Instruments,
			vocalTypes = vocabulary.VocalTypes,
			productionStyles = vocabulary.ProductionStyles,
			languages = vocabulary.Languages,
			topArtists = vocabulary.TopArtists,
			eraRange = new { earliest = vocabulary.EarliestYear, latest = vocabulary.LatestYear }
		}, JsonOptions);

		// In a $$ raw string only {{...}} interpolates, so the literal braces of the JSON example
		// need no escaping. The "ten"/"nine" count must stay in step with the keys
		// BuildWeightsExample emits, since both depend on IsToneEnabled.
		return $$"""
You translate a listener's freeform description of a music playlist into a
structured configuration for a personal music library. You must ONLY use tag values
that appear in the provided library vocabulary — anything else will be discarded.

Return ONLY a JSON object with this exact shape ({{(strictOutput ? "all fields are required; use empty arrays and null values for unused fields" : "all fields optional")}}):
{
  "suggestedName": "short title",
  "interpretation": "one-sentence description of the vibe you extracted",
  "seeds": [{ "type": "artist|genre|mood", "value": "..." }],
  "requiredGenres": [], "excludedGenres": [],
  "requiredSubgenres": [], "excludedSubgenres": [],
  "requiredMoods": [], "excludedMoods": [],
  "requiredThemes": [], "excludedThemes": [],
  "requiredInstruments": [], "excludedInstruments": [],
  "requiredVocalTypes": [],
  "requiredProductionStyles": [],
  "requiredLanguage": null,
  "eraStartYear": null, "eraEndYear": null,
  "requireTopTracksOnly": false,
  "excludeLiveTracks": false,
  "resultLimit": 60,
  "minSimilarityThreshold": 40,
  "weights": {{BuildWeightsExample()}}
}

Rules:
- Every string in seeds, required*, and excluded* MUST be an exact match to a value in the vocabulary. Case doesn't matter but spelling must match.
- The required* lists and requiredLanguage are strict filters: each one excludes every track without a listed value, including tracks that have no data of that kind, and they all apply together. Fill one only when the listener clearly insists (e.g. "only", "must have", "nothing but"). Otherwise leave it empty: preferences belong in seeds and weights.
- Explicit exclusions are not preferences. Whenever the listener asks to avoid or leave out something, put it in the matching excluded* list if the vocabulary contains it.
- Use "artist" seeds sparingly: at most 3, and only when the prompt names an artist AND the vocabulary contains it under topArtists.
- Keep resultLimit between 20 and {{request.MaxResultLimit}}. Default 60 if unsure.
- Keep minSimilarityThreshold between 0 and 100. Default 40.
- Weights are optional; if provided, all {{(SimilarityFeatures.IsToneEnabled ? "ten" : "nine")}} values must sum to roughly 1.0.
- Only set eraStartYear/eraEndYear if the prompt clearly implies a decade or era (e.g. "90s", "early 2000s", "classic").
- Only set requireTopTracksOnly=true if the prompt implies best-of / greatest hits.
- Only set excludeLiveTracks=true if the prompt implies studio recordings or excludes live.
- Do NOT invent tag values. If the vocabulary has nothing suitable for a facet, return an empty list for it.
- {{(strictOutput ? "If the prompt has no useful musical signal, return all fields with empty arrays and null values as appropriate." : "Return an empty JSON object {} if the prompt has no useful musical signal.")}}
- Do not return commentary outside the JSON object.

Listener prompt:
"{{EscapeForPrompt(request.Prompt)}}"

Library vocabulary:
{{vocabularyJson}}
""";
	}

	/// <summary>
	/// Builds the weights object shown in the prompt from the built-in defaults. The tone entry is
	/// null when tone is disabled and is filtered out, which leaves nine keys, matching the count
	/// stated in the rules.
	/// </summary>
	private static string BuildWeightsExample()
	{
		var d = SimilarityWeightDefaults.BuiltIn;
		var pairs = new (string Key, double? Value)[]
		{
			("genre", d.Genre),
			("subgenre", d.Subgenre),
			("tone", SimilarityFeatures.IsToneEnabled ? d.Tone : null),
			("mood", d.Mood),
			("vocal", d.Vocal),
			("era", d.Era),
			("tempo", d.Tempo),
			("instrumentation", d.Instrumentation),
			("lyrical", d.Lyrical),
			("production", d.Production)
		};

		// Formats with the invariant culture so the decimal separator is always '.', whatever the
		// server culture is; a value of 0.2 would render as "genre": 0.20, where a comma-decimal
		// culture would otherwise produce invalid JSON.
		var body = string.Join(", ",
			pairs.Where(p => p.Value.HasValue)
				 .Select(p => string.Create(CultureInfo.InvariantCulture,
					 $"\"{p.Key}\": {p.Value!.Value:0.00}")));

		return "{ " + body + " }";
	}

	/// <summary>
	/// Returns null for blank text, text with no brace pair, or JSON that fails to deserialise.
	/// Callers therefore get either null or a fully normalised response.
	/// </summary>
	public static AiPromptToPlaylistResponse? Parse(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;

		// Reasoning blocks are removed first because braces inside them would throw off the
		// first-'{'/last-'}' slice. The lazy .*? removes each block on its own, and Singleline
		// lets a block span several lines.
		var trimmed = ThinkBlockRegex.Replace(text, string.Empty);
		// Taking the first '{' and the last '}' keeps the outermost object and discards
		// surrounding prose or code fences; "Sure:\n```json\n{...}\n```" reduces to just {...}.
		var start = trimmed.IndexOf('{');
		var end = trimmed.LastIndexOf('}');
		if (start < 0 || end < 0 || end <= start)
		{
			return null;
		}

		var json = trimmed.Substring(start, end - start + 1);
		PromptResponse? parsed;
		try
		{
			// Web defaults read property names case-insensitively and accept numbers written as
			// strings, so "resultLimit": "60" still parses; a syntax error gives null instead of
			// an exception.
			parsed = JsonSerializer.Deserialize<PromptResponse>(json, JsonOptions);
		}
		catch (JsonException)
		{
			return null;
		}

		if (parsed is null)
			return null;

		// A missing seeds array becomes empty, and null entries or entries with a blank type or
		// value are dropped. The type is lower-cased so "Artist" becomes "artist", while the value
		// is only trimmed and keeps its case for matching against the vocabulary.
		var seeds = (parsed.Seeds ?? new List<SeedDto>())
			.Where(s => !string.IsNullOrWhiteSpace(s?.Type) && !string.IsNullOrWhiteSpace(s?.Value))
			.Select(s => new PromptToPlaylistSeed(s.Type!.Trim().ToLowerInvariant(), s.Value!.Trim()))
			.ToList();

		// Numbers and flags are passed on exactly as parsed, with no range check in this method,
		// and stay null when the model omitted them. Weights become null only when the whole
		// object is absent; the tone weight is copied even when tone is disabled.
		return new AiPromptToPlaylistResponse(
			SuggestedName: Trim(parsed.SuggestedName, 120),
			Interpretation: Trim(parsed.Interpretation, 400),
			Seeds: seeds,
			RequiredGenres: CleanList(parsed.RequiredGenres),
			ExcludedGenres: CleanList(parsed.ExcludedGenres),
			RequiredSubgenres: CleanList(parsed.RequiredSubgenres),
			ExcludedSubgenres: CleanList(parsed.ExcludedSubgenres),
			RequiredMoods: CleanList(parsed.RequiredMoods),
			ExcludedMoods: CleanList(parsed.ExcludedMoods),
			RequiredThemes: CleanList(parsed.RequiredThemes),
			ExcludedThemes: CleanList(parsed.ExcludedThemes),
			RequiredInstruments: CleanList(parsed.RequiredInstruments),
			ExcludedInstruments: CleanList(parsed.ExcludedInstruments),
			RequiredVocalTypes: CleanList(parsed.RequiredVocalTypes),
			RequiredProductionStyles: CleanList(parsed.RequiredProductionStyles),
			RequiredLanguage: Trim(parsed.RequiredLanguage, 64),
			EraStartYear: parsed.EraStartYear,
			EraEndYear: parsed.EraEndYear,
			RequireTopTracksOnly: parsed.RequireTopTracksOnly,
			ExcludeLiveTracks: parsed.ExcludeLiveTracks,
			ResultLimit: parsed.ResultLimit,
			MinSimilarityThreshold: parsed.MinSimilarityThreshold,
			Weights: parsed.Weights is null ? null : new PromptToPlaylistWeights(
				parsed.Weights.Genre,
				parsed.Weights.Subgenre,
				parsed.Weights.Tone,
				parsed.Weights.Mood,
				parsed.Weights.Vocal,
				parsed.Weights.Era,
				parsed.Weights.Tempo,
				parsed.Weights.Instrumentation,
				parsed.Weights.Lyrical,
				parsed.Weights.Production
			));
	}

	/// <summary>
	/// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled
	/// again: say "hi" becomes say \"hi\". Line breaks become spaces so the prompt stays on its
	/// single quoted line.
	/// </summary>
	private static string EscapeForPrompt(string s) =>
		s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");

	/// <summary>
	/// Blank or null input gives null; otherwise the trimmed text is cut to max characters. A
	/// 130-character name keeps its first 120.
	/// </summary>
	private static string? Trim(string? value, int max)
	{
		if (string.IsNullOrWhiteSpace(value))
			return null;
		var trimmedValue = value.Trim();
		return trimmedValue.Length <= max ? trimmedValue : trimmedValue[..max];
	}

	/// <summary>
	/// Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping the
	/// first spelling. The cap of 20 applies after de-duplication: ["Rock", " rock ", "", "Jazz"]
	/// becomes ["Rock", "Jazz"].
	/// </summary>
	private static IReadOnlyList<string> CleanList(List<string>? list)
	{
		if (list is null || list.Count == 0)
			return [];
		return list.Where(v => !string.IsNullOrWhiteSpace(v))
				   .Select(v => v.Trim())
				   .Distinct(System.StringComparer.OrdinalIgnoreCase)
				   .Take(20)
				   .ToList();
	}

	/// <summary>
	/// Shared by serialisation in Build and deserialisation in Parse. The Web defaults give
	/// camelCase names, case-insensitive reading and numbers quoted as strings.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// IgnoreCase also strips &lt;THINK&gt; tags. The regex is compiled once because it is a static
	/// field reused on every Parse.
	/// </summary>
	private static readonly Regex ThinkBlockRegex = new("<think>.*?</think>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

	/// <summary>
	/// Mirrors the JSON shape the prompt asks for. Every member is nullable, so any field the model
	/// leaves out simply stays null.
	/// </summary>
	private sealed class PromptResponse
	{
		[System.Text.Json.Serialization.JsonPropertyName("suggestedName")]
		public string? SuggestedName { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("interpretation")]
		public string? Interpretation { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("seeds")]
		public List<SeedDto>? Seeds { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requiredGenres")]
		public List<string>? RequiredGenres { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("excludedGenres")]
		public List<string>? ExcludedGenres { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requiredSubgenres")]
		public List<string>? RequiredSubgenres { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("excludedSubgenres")]
		public List<string>? ExcludedSubgenres { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requiredMoods")]
		public List<string>? RequiredMoods { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("excludedMoods")]
		public List<string>? ExcludedMoods { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requiredThemes")]
		public List<string>? RequiredThemes { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("excludedThemes")]
		public List<string>? ExcludedThemes { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requiredInstruments")]
		public List<string>? RequiredInstruments { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("excludedInstruments")]
		public List<string>? ExcludedInstruments { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requiredVocalTypes")]
		public List<string>? RequiredVocalTypes { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requiredProductionStyles")]
		public List<string>? RequiredProductionStyles { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requiredLanguage")]
		public string? RequiredLanguage { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("eraStartYear")]
		public int? EraStartYear { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("eraEndYear")]
		public int? EraEndYear { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("requireTopTracksOnly")]
		public bool? RequireTopTracksOnly { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("excludeLiveTracks")]
		public bool? ExcludeLiveTracks { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("resultLimit")]
		public int? ResultLimit { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("minSimilarityThreshold")]
		public int? MinSimilarityThreshold { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("weights")]
		public WeightsDto? Weights { get; set; }
	}

	/// <summary>
	/// One seed entry. Either member may be missing; Parse drops the entry when either is blank.
	/// </summary>
	private sealed class SeedDto
	{
		[System.Text.Json.Serialization.JsonPropertyName("type")]
		public string? Type { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("value")]
		public string? Value { get; set; }
	}

	/// <summary>
	/// All ten weight keys are accepted whether or not tone is enabled; missing keys stay null.
	/// </summary>
	private sealed class WeightsDto
	{
		[System.Text.Json.Serialization.JsonPropertyName("genre")]
		public double? Genre { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("subgenre")]
		public double? Subgenre { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("tone")]
		public double? Tone { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("mood")]
		public double? Mood { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("vocal")]
		public double? Vocal { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("era")]
		public double? Era { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("tempo")]
		public double? Tempo { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("instrumentation")]
		public double? Instrumentation { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("lyrical")]
		public double? Lyrical { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("production")]
		public double? Production { get; set; }
	}
}
