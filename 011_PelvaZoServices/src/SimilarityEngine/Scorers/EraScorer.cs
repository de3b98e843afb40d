/*
 * Scores how close a candidate track's release year is to the seed profile's average year on a 0
 * to 100 scale, returning null when either year is unknown; a decade-distance tier is then shrunk
 * by the exact year gap.
 */
using PelvaZo.Domain;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.SimilarityEngine.Scorers;

public class EraScorer : IDimensionScorer
{
    public int? Score(SeedProfile seed, Track candidate)
    {
        if (seed.AvgYear == null || candidate.Year == null) return null;

        double seedYear = seed.AvgYear.Value;
        int candYear = candidate.Year.Value;

        // Normalize years to decades
        int seedDecade = (int)(seedYear / 10) * 10;
        int candDecade = (candYear / 10) * 10;

        int decadeDistance = Math.Abs(seedDecade - candDecade) / 10;

        double score = decadeDistance switch
        {
            0 => 100,
            1 => 75,
            2 => 50,
            _ => 20
        };

        // Small tweak: penalize based on absolute year delta
        double yearDelta = Math.Abs(candYear - seedYear);
        // Example: a seed average of 1987.4 and a candidate year of 1992 give decades 1980 and
        // 1990, so the distance is 1 and the base is 75; the 4.6-year delta then applies 0.95,
        // which yields 71.
        if (yearDelta > 2)
        {
            if (yearDelta <= 5) score *= 0.95;
            else if (yearDelta <= 10) score *= 0.85;
            else score *= Math.Max(20, 100 - yearDelta) / 100.0;
        }

        return (int)Math.Round(score);
    }
}
