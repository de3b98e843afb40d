/*
 * Scores lyrical theme overlap between a seed profile's weighted themes and a candidate track's
 * themes, returning null when either side has none. When some theme names are shared, the score
 * starts at 100, loses 10 for each point by which the average theme count exceeds the shared
 * count, and is then scaled by the average seed weight and candidate confidence of the shared
 * themes. When no names are shared, it falls back to the best semantic similarity, with a floor of
 * 10.
 */
using PelvaZo.Domain;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.SimilarityEngine.Scorers;

public class LyricalThemeScorer : IDimensionScorer
{
    private readonly ISemanticTagService? _semanticTagService;

    public LyricalThemeScorer(ISemanticTagService? semanticTagService = null)
    {
        _semanticTagService = semanticTagService;
    }
    public int? Score(SeedProfile seed, Track candidate)
    {
        if (seed.ThemeWeights.Count == 0 && candidate.Themes.Count == 0) return null;
        if (seed.ThemeWeights.Count == 0 || candidate.Themes.Count == 0) return null;

        // Candidate theme names must be unique regardless of case, because ToDictionary throws on
        // a duplicate key.
        var candThemes = candidate.Themes
            .ToDictionary(t => t.Theme, t => t.Confidence, StringComparer.OrdinalIgnoreCase);

        var sharedThemes = seed.ThemeWeights.Keys.Where(t => candThemes.ContainsKey(t)).ToList();

        if (sharedThemes.Count == 0)
        {
            return (int)Math.Round(LookupThemeSimilarityFloor(seed, candidate));
        }

        // Base score is 100 if we have sufficient overlap
        double baseScore = 100.0;

        // Coverage penalty if shared themes are low relative to actual themes
        double totalThemes = (seed.ThemeWeights.Count + candidate.Themes.Count) / 2.0;
        if (sharedThemes.Count < totalThemes)
        {
            // Example: 3 seed themes and 4 candidate themes average 3.5, so with 2 shared themes
            // the base drops by 15 to 85; an average confidence of 80 then gives 68.
            baseScore -= 10.0 * Math.Max(0, totalThemes - sharedThemes.Count);
        }

        // Confidence-weighted contribution of shared themes
        var avgConfidence = sharedThemes.Average(t => (seed.ThemeWeights[t] + candThemes[t]) / 2.0);

        var finalScore = baseScore * (avgConfidence / 100.0);
        return (int)Math.Round(Math.Clamp(finalScore, 0, 100));
    }

    /// <summary>
    /// Takes the highest similarity over every pair of seed theme and candidate theme, reading the
    /// service value as a fraction that is multiplied by 100. If there is no service or no positive
    /// value, it returns the floor of 10.
    /// </summary>
    private double LookupThemeSimilarityFloor(SeedProfile seed, Track candidate)
    {
        if (_semanticTagService != null)
        {
            double fallbackScore = 0;
            foreach (var st in seed.ThemeWeights.Keys)
            {
                foreach (var ct in candidate.Themes)
                {
                    var simScore = _semanticTagService.LookupSimilarity(st, ct.Theme, "theme");
                    if (simScore.HasValue && simScore.Value > fallbackScore)
                    {
                        fallbackScore = simScore.Value;
                    }
                }
            }
            if (fallbackScore > 0)
            {
                return Math.Max(10, fallbackScore * 100.0);
            }
        }

        return 10.0;
    }
}
