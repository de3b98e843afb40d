/*
 * Scores how well a candidate track's genre tags cover the seed profile's weighted genres. When a
 * tag normalization service is injected, spelling variants are folded together through it. Each
 * matched seed genre adds its weight scaled by the tag's confidence, plus a fixed bonus for a
 * primary tag. The total is expressed as a percentage of the summed seed weight and capped at 100.
 */
using PelvaZo.Domain;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.SimilarityEngine.Scorers;

public class GenreScorer : IDimensionScorer
{
    private readonly ITagNormalizationService? _tagNormalizationService;

    public GenreScorer(ITagNormalizationService? tagNormalizationService = null)
    {
        _tagNormalizationService = tagNormalizationService;
    }
    public int? Score(SeedProfile seed, Track candidate)
    {
        if (seed.GenreWeights.Count == 0 && candidate.Genres.Count == 0) return null;
        if (seed.GenreWeights.Count == 0 || candidate.Genres.Count == 0) return null;

        double weightedMatchScore = 0.0;
        double totalSeedWeight = seed.GenreWeights.Values.Sum();

        // Keeps one tag per normalized name, choosing the highest confidence and, on a tie, the
        // primary tag, so duplicate tags cannot be counted twice.
        var candidateGenres = candidate.Genres
            .GroupBy(g => _tagNormalizationService?.Normalize(g.Genre, "genre") ?? g.Genre, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Confidence).ThenByDescending(x => x.IsPrimary).First())
            .ToList();

        foreach (var (seedGenre, seedGenreWeight) in seed.GenreWeights)
        {
            string normalizedTag = _tagNormalizationService?.Normalize(seedGenre, "genre") ?? seedGenre;
            var match = candidateGenres.FirstOrDefault(g =>
                string.Equals(_tagNormalizationService?.Normalize(g.Genre, "genre") ?? g.Genre, normalizedTag, System.StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                // Normalize the weight using candidate confidence
                weightedMatchScore += seedGenreWeight * (match.Confidence / 100.0);
                // The bonus is added in seed-weight units, so with small weights it dominates; for
                // example, a weight of 1 matched at 80 confidence as primary gives (0.8 + 15) / 1
                // * 100, which is capped to 100.
                if (match.IsPrimary) weightedMatchScore += 15.0;
            }
        }

        // When all seed weights sum to zero, this returns 0 rather than null, because a match was
        // attempted; the check also keeps the division below from dividing by zero.
        if (totalSeedWeight == 0) return 0;

        double baseScore = (weightedMatchScore / totalSeedWeight) * 100.0;

        return (int)Math.Round(Math.Min(100, baseScore));
    }
}
