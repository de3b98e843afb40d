/*
 * IsToneEnabled is the constant false, so BuiltIn always takes its second branch and
 * HasGlobalWeights never looks at the tone preference.
 */
namespace PelvaZo.Domain.Models;

public static class SimilarityFeatures
{
    /// <summary>
    /// Tone similarity is disabled.
    /// </summary>
    public static bool IsToneEnabled => false;
}

public static class SimilarityWeightDefaults
{
    /// <summary>
    /// The active branch sets Mood to 0.00 but keeps Tone at 0.08, and its ten weights sum to 1.00.
    /// </summary>
    public static PromptToPlaylistWeights BuiltIn { get; } = SimilarityFeatures.IsToneEnabled
        ? new PromptToPlaylistWeights(
            Genre: 0.15, Subgenre: 0.12, Mood: 0.14, Vocal: 0.13,
            Era: 0.10, Tempo: 0.08, Instrumentation: 0.11, Lyrical: 0.09,
            Production: 0.10, Tone: 0.08)
        : new PromptToPlaylistWeights(
            Genre: 0.16, Subgenre: 0.13, Mood: 0.00, Vocal: 0.14,
            Era: 0.10, Tempo: 0.08, Instrumentation: 0.11, Lyrical: 0.10,
            Production: 0.10, Tone: 0.08);

    /// <summary>
    /// Returns true when at least one user global weight is positive, so a preference set that is
    /// all zero or negative counts as none. With tone disabled, a positive tone weight alone still
    /// returns false.
    /// </summary>
    public static bool HasGlobalWeights(UserPreferences preferences)
        => preferences.SimilarityWeightGenre > 0
           || preferences.SimilarityWeightSubgenre > 0
           ||
           preferences.SimilarityWeightMood > 0
           || preferences.SimilarityWeightVocalStyle > 0
           || preferences.SimilarityWeightEra > 0
           || preferences.SimilarityWeightTempo > 0
           || preferences.SimilarityWeightInstrumentation > 0
           || preferences.SimilarityWeightLyricalThemes > 0
           || preferences.SimilarityWeightProductionStyle > 0
           || (SimilarityFeatures.IsToneEnabled && preferences.SimilarityWeightTone > 0);
}
