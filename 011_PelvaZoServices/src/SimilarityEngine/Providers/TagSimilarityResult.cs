namespace PelvaZo.Services.SimilarityEngine.Providers;

/// <summary>Similarity (0.0 – 1.0) of two tags of the same type, as one provider computed it.</summary>
public sealed record TagSimilarityResult(string Tag1, string Tag2, double SimilarityScore);
