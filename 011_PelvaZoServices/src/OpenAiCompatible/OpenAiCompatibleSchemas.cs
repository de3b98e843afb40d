namespace PelvaZo.Services.OpenAiCompatible;

/// <summary>
/// JSON schemas of the structured replies asked of an OpenAI-compatible endpoint. They are sent
/// strict, so every field is required and an unused one comes back empty or null.
/// </summary>
public static class OpenAiCompatibleSchemas
{
    /// <summary>The playlist plan that PromptToPlaylistPromptBuilder asks for and parses.</summary>
    public const string PromptToPlaylist = """
        {"type":"object","additionalProperties":false,
        "required":["suggestedName","interpretation","seeds","requiredGenres","excludedGenres","requiredSubgenres",
        "excludedSubgenres","requiredMoods","excludedMoods","requiredThemes","excludedThemes","requiredInstruments",
        "excludedInstruments","requiredVocalTypes","requiredProductionStyles","requiredLanguage","eraStartYear",
        "eraEndYear","requireTopTracksOnly","excludeLiveTracks","resultLimit","minSimilarityThreshold","weights"],
        "properties":{
        "suggestedName":{"type":"string"},
        "interpretation":{"type":"string"},
        "seeds":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["type","value"],
          "properties":{"type":{"type":"string","enum":["artist","genre","mood"]},"value":{"type":"string"}}}},
        "requiredGenres":{"type":"array","items":{"type":"string"}},
        "excludedGenres":{"type":"array","items":{"type":"string"}},
        "requiredSubgenres":{"type":"array","items":{"type":"string"}},
        "excludedSubgenres":{"type":"array","items":{"type":"string"}},
        "requiredMoods":{"type":"array","items":{"type":"string"}},
        "excludedMoods":{"type":"array","items":{"type":"string"}},
        "requiredThemes":{"type":"array","items":{"type":"string"}},
        "excludedThemes":{"type":"array","items":{"type":"string"}},
        "requiredInstruments":{"type":"array","items":{"type":"string"}},
        "excludedInstruments":{"type":"array","items":{"type":"string"}},
        "requiredVocalTypes":{"type":"array","items":{"type":"string"}},
        "requiredProductionStyles":{"type":"array","items":{"type":"string"}},
        "requiredLanguage":{"type":["string","null"]},
        "eraStartYear":{"type":["integer","null"]},
        "eraEndYear":{"type":["integer","null"]},
        "requireTopTracksOnly":{"type":"boolean"},
        "excludeLiveTracks":{"type":"boolean"},
        "resultLimit":{"type":"integer"},
        "minSimilarityThreshold":{"type":"integer"},
        "weights":{"type":["object","null"],"additionalProperties":false,
          "required":["genre","subgenre","tone","mood","vocal","era","tempo","instrumentation","lyrical","production"],
          "properties":{"genre":{"type":"number"},"subgenre":{"type":"number"},"tone":{"type":"number"},
          "mood":{"type":"number"},"vocal":{"type":"number"},"era":{"type":"number"},"tempo":{"type":"number"},
          "instrumentation":{"type":"number"},"lyrical":{"type":"number"},"production":{"type":"number"}}}}}
        """;
}
