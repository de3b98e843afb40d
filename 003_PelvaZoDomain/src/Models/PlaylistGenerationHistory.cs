/*
 * Records one generation run for a playlist: when it ran and how long it took, how many tracks it
 * produced, the configuration it used, and any AI curation outcome and text.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// One generation run of a dynamic playlist.
/// </summary>
public class PlaylistGenerationHistory
{
    public int Id { get; set; }
    public string? AiCurationMessage { get; set; }
    public string? AiCurationProviderName { get; set; }
    public string? AiCurationStatus { get; set; }
    public string? AiGeneratedCurationHintsJson { get; set; }
    public string? AiGeneratedDescription { get; set; }
    /// <summary>
    /// The average is a double while the minimum and maximum are integers; all three stay null
    /// unless a value is set.
    /// </summary>
    public double? AvgSimilarityScore { get; set; }
    public string? ConfigSnapshot { get; set; }
    public DateTime GeneratedAt { get; set; }
    public int? GenerationDurationMs { get; set; }
    public int? MaxSimilarityScore { get; set; }
    public int? MinSimilarityScore { get; set; }
    public int PlaylistId { get; set; }
    public int? TrackCount { get; set; }

    public Playlist Playlist { get; set; } = null!;
}
