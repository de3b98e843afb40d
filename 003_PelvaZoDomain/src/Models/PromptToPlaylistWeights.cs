namespace PelvaZo.Domain.Models;

/// <summary>
/// User-specified emphasis for each dimension of candidate relevance when a prompt is
/// parsed into a playlist. Each weight is a multiplier: <c>null</c> or <c>1.0</c> leaves
/// the default; <c>0.0</c> fully ignores that dimension; <c>1.5</c> emphasizes it.
/// </summary>
/// <param name="Genre">
/// How strongly the prompt's genre leaves weigh. <c>1.0</c> (the default) uses the
/// "leaves only" semantics — a specific subgenre like "metalcore" demands an exact match
/// for metalcore tracks. Going above 1.0 additionally credits ancestor matches
/// (generalized semantic similarity — e.g. weight 1.5 means "matching the specific genre
/// is worth 1.0, and matching an ancestor up the tree adds 0.5").
/// </param>
public sealed record PromptToPlaylistWeights(double? Genre, double? Subgenre, double? Tone, double? Mood, double? Vocal, double? Era, double? Tempo, double? Instrumentation, double? Lyrical, double? Production);
