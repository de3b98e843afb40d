using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.SimilarityEngine.Scorers;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Per-dimension scores (0-100, null where the dimension has nothing to compare) and their
/// weighted overall score.
/// </summary>
public sealed record SimilarityResult(
    double OverallScore,
    int? Genre,
    int? Subgenre,
    int? Tone,
    int? Mood,
    int? Vocal,
    int? Era,
    int? Tempo,
    int? Instrumentation,
    int? Lyrical,
    int? Production);

/// <summary>
/// Scores one candidate track against a seed profile on the ten similarity dimensions and
/// combines them with the playlist's weights.
/// </summary>
public sealed class SimilarityCalculator
{
    private readonly GenreScorer _genre;
    private readonly EraScorer _era = new();
    private readonly InstrumentationScorer _instrumentation = new();
    private readonly LyricalThemeScorer _lyrical;
    private readonly ITagNormalizationService? _tagNormalization;
    private readonly ISemanticTagService? _semanticTags;

    public SimilarityCalculator(
        ITagNormalizationService? tagNormalization = null,
        ISemanticTagService? semanticTags = null)
    {
        _tagNormalization = tagNormalization;
        _semanticTags = semanticTags;
        _genre = new GenreScorer(tagNormalization);
        _lyrical = new LyricalThemeScorer(semanticTags);
    }

    /// <summary>
    /// The overall score is the weighted mean of the dimensions that produced a score, so a
    /// dimension without data neither helps nor hurts; it is 0 when no weighted dimension scored.
    /// </summary>
    public SimilarityResult Compute(SeedProfile seed, Track candidate, DynamicPlaylistConfig config)
    {
        var genre = _genre.Score(seed, candidate);
        var subgenre = TagScore(seed.SubgenreWeights, candidate.Subgenres.Select(s => (s.Subgenre, s.Confidence)), "subgenre");
        var tone = SimilarityFeatures.IsToneEnabled ? ToneScore(seed, candidate) : null;
        var mood = TagScore(seed.MoodWeights, candidate.Moods.Select(m => (m.Mood, m.Confidence)), "mood");
        var vocal = VocalScore(seed, candidate);
        var era = _era.Score(seed, candidate);
        var tempo = TempoScore(seed, candidate);
        var instrumentation = _instrumentation.Score(seed, candidate);
        var lyrical = _lyrical.Score(seed, candidate);
        var production = ProductionScore(seed, candidate);

        double weighted = 0, totalWeight = 0;
        void Add(int? score, double weight)
        {
            if (score is null || weight <= 0 || double.IsNaN(weight)) return;
            weighted += score.Value * weight;
            totalWeight += weight;
        }
        Add(genre, config.WeightGenre);
        Add(subgenre, config.WeightSubgenre);
        Add(tone, config.WeightTone);
        Add(mood, config.WeightMood);
        Add(vocal, config.WeightVocal);
        Add(era, config.WeightEra);
        Add(tempo, config.WeightTempo);
        Add(instrumentation, config.WeightInstrumentation);
        Add(lyrical, config.WeightLyrical);
        Add(production, config.WeightProduction);

        var overall = totalWeight > 0 ? weighted / totalWeight : 0;
        return new SimilarityResult(overall, genre, subgenre, tone, mood, vocal, era, tempo, instrumentation, lyrical, production);
    }

    /// <summary>
    /// Share of the seed's tag weight the candidate carries, each match scaled by the candidate's
    /// confidence. A seed tag without an exact match earns its best semantic similarity to one of
    /// the candidate's tags instead, where such scores are known.
    /// </summary>
    private int? TagScore(IReadOnlyDictionary<string, double> seedWeights, IEnumerable<(string Tag, int Confidence)> candidateTags, string tagType)
    {
        var candidate = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tag, confidence) in candidateTags)
        {
            var key = _tagNormalization?.Normalize(tag, tagType) ?? tag;
            if (!string.IsNullOrWhiteSpace(key))
                candidate[key] = Math.Max(candidate.GetValueOrDefault(key), confidence);
        }
        if (seedWeights.Count == 0 || candidate.Count == 0)
            return null;

        double matched = 0, total = 0;
        foreach (var (seedTag, weight) in seedWeights)
        {
            total += weight;
            var key = _tagNormalization?.Normalize(seedTag, tagType) ?? seedTag;
            if (candidate.TryGetValue(key, out var confidence))
            {
                matched += weight * confidence / 100.0;
                continue;
            }
            var semantic = _semanticTags is null ? 0 : candidate
                .Select(c => (_semanticTags.LookupSimilarity(key, c.Key, tagType) ?? 0) * c.Value / 100.0)
                .DefaultIfEmpty(0).Max();
            matched += weight * semantic;
        }
        return total <= 0 ? 0 : (int)Math.Round(Math.Clamp(matched / total * 100.0, 0, 100));
    }

    /// <summary>Closeness of the spectral and dynamic features, each on 0-1.</summary>
    private static int? ToneScore(SeedProfile seed, Track candidate)
    {
        var pairs = new (double? Seed, int? Candidate)[]
        {
            (seed.AvgBrightness, candidate.Brightness),
            (seed.AvgWarmth, candidate.Warmth),
            (seed.AvgDistortionLevel, candidate.DistortionLevel),
            (seed.AvgDynamicRange, candidate.DynamicRange),
            (seed.AvgEnergyLevel, candidate.EnergyLevel),
        };
        var differences = pairs.Where(p => p.Seed.HasValue && p.Candidate.HasValue)
            .Select(p => Math.Abs(p.Seed!.Value - p.Candidate!.Value / 100.0)).ToList();
        return differences.Count == 0 ? null : (int)Math.Round(Math.Clamp(100 - differences.Average() * 100, 0, 100));
    }

    /// <summary>Mean of the vocal gender match, vocal style match and prominence closeness.</summary>
    private static int? VocalScore(SeedProfile seed, Track candidate)
    {
        var parts = new List<double>();
        var vocals = candidate.VocalCharacteristics;
        if (seed.DominantVocalGender is { } gender && !string.IsNullOrWhiteSpace(vocals?.VocalGender))
            parts.Add(string.Equals(gender, vocals.VocalGender, StringComparison.OrdinalIgnoreCase) ? 100 : 0);
        if (seed.DominantVocalStyle is { } style && !string.IsNullOrWhiteSpace(vocals?.VocalStyle))
            parts.Add(string.Equals(style, vocals.VocalStyle, StringComparison.OrdinalIgnoreCase) ? 100 : 0);
        var prominence = candidate.VocalProminence ?? vocals?.VocalProminence;
        if (seed.AvgVocalProminence is { } seedProminence && prominence is { } value)
            parts.Add(Math.Clamp(100 - Math.Abs(seedProminence - value / 100.0) * 100, 0, 100));
        return parts.Count == 0 ? null : (int)Math.Round(parts.Average());
    }

    /// <summary>
    /// Within 3 BPM scores 100, then 2 points are lost per BPM; half and double time count as the
    /// same tempo, so 70 and 140 BPM match.
    /// </summary>
    private static int? TempoScore(SeedProfile seed, Track candidate)
    {
        if (seed.AvgBpm is not { } seedBpm || candidate.Bpm is not { } bpm || bpm <= 0 || seedBpm <= 0)
            return null;
        var difference = new[] { bpm, bpm * 2.0, bpm / 2.0 }.Min(x => Math.Abs(x - seedBpm));
        return (int)Math.Round(Math.Clamp(100 - Math.Max(0, difference - 3) * 2, 0, 100));
    }

    /// <summary>Production style match (100 or 30) averaged with production quality closeness.</summary>
    private static int? ProductionScore(SeedProfile seed, Track candidate)
    {
        var parts = new List<double>();
        var production = candidate.ProductionStyle;
        if (seed.DominantProductionStyle is { } style && !string.IsNullOrWhiteSpace(production?.ProductionStyle))
            parts.Add(string.Equals(style, production.ProductionStyle, StringComparison.OrdinalIgnoreCase) ? 100 : 30);
        if (seed.AvgProductionQuality is { } quality && production?.ProductionQuality is { } value)
            parts.Add(Math.Clamp(100 - Math.Abs(quality - value / 100.0) * 100, 0, 100));
        return parts.Count == 0 ? null : (int)Math.Round(parts.Average());
    }
}
