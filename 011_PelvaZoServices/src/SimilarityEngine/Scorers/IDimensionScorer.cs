/*
 * Contract for scoring one candidate track against a seed profile, returning a nullable integer.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.SimilarityEngine.Scorers;

public interface IDimensionScorer
{
    int? Score(SeedProfile seed, Track candidate);
}
