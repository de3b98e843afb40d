/*
 * Scores instrument similarity between a seed profile and a candidate track, returning null when
 * either side lists no instruments. Exact case-insensitive name matches set a tiered base of 100,
 * 75 or 30. When there are matches, the base is scaled by the average of seed weight and candidate
 * confidence over the shared names. When there are none, a shared family in the static lookup
 * table lifts the base from 30 to 70.
 */
using PelvaZo.Domain;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.SimilarityEngine.Scorers;

public class InstrumentationScorer : IDimensionScorer
{
    /// <summary>
    /// Built once for the type, with lookups that ignore case; instrument names missing from this
    /// table never count toward family overlap.
    /// </summary>
    private static readonly Dictionary<string, string> FamilyMap = BuildFamilyMap();

    private static void Add(string family, string[] instruments, ref Dictionary<string, string> map)
    {
        foreach (var inst in instruments) map[inst] = family;
    }

    private static Dictionary<string, string> BuildFamilyMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        Add("guitar", new[] { "guitar", "electric guitar", "acoustic guitar", "bass", "bass guitar" }, ref map);
        Add("keyboard", new[] { "piano", "keyboard", "organ", "synth", "synthesizer" }, ref map);
        Add("strings", new[] { "strings", "violin", "viola", "cello", "double bass" }, ref map);
        Add("brass", new[] { "trumpet", "trombone", "saxophone", "sax", "horn" }, ref map);
        Add("percussion", new[] { "drums", "percussion", "drum kit", "drum machine" }, ref map);

        return map;
    }

    public int? Score(SeedProfile seed, Track candidate)
    {
        if (seed.InstrumentWeights.Count == 0 && candidate.Instruments.Count == 0) return null;
        if (seed.InstrumentWeights.Count == 0 || candidate.Instruments.Count == 0) return null;

        // Candidate instrument names must be unique regardless of case, because ToDictionary
        // throws on a duplicate key.
        var candInstruments = candidate.Instruments
            .ToDictionary(i => i.Instrument, i => i.Confidence, StringComparer.OrdinalIgnoreCase);

        var sharedTerms = seed.InstrumentWeights.Keys.Where(k => candInstruments.ContainsKey(k)).ToList();

        double score;
        switch (sharedTerms.Count)
        {
            case >= 2:
                score = 100;
                break;
            case 1:
                score = 75;
                break;
            default:
                score = 30;
                break;
        }

        // Family overlap
        if (sharedTerms.Count == 0)
        {
            bool familyOverlap = seed.InstrumentWeights.Keys.Any(seedInst =>
                FamilyMap.TryGetValue(seedInst.ToLowerInvariant(), out var seedFamily) &&
                candInstruments.Keys.Any(candInst => FamilyMap.TryGetValue(candInst.ToLowerInvariant(), out var candFamily) && seedFamily == candFamily));

            if (familyOverlap)
            {
                score = Math.Min(100, score + 40);
            }
        }
        else
        {
            // Confidence-weighting based on the average confidence of shared terms
            var avgConfidence = sharedTerms.Average(t => (seed.InstrumentWeights[t] + candInstruments[t]) / 2.0);
            // Example: two shared terms with seed weights 80 and 60 and candidate confidences 100
            // and 60 average to (90 + 60) / 2 = 75, so a base of 100 becomes 75.
            score *= (avgConfidence / 100.0);
        }

        return (int)Math.Round(Math.Clamp(score, 0, 100));
    }
}
