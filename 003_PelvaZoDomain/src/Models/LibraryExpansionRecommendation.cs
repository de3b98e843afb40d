/*
 * Holds one suggested artist or album tied to a playlist, with its similarity figures, an optional
 * sample track and its review state. A new instance starts as pending, with library-similarity as
 * its source and an empty type, so code that builds one from another source or moves it through
 * review must set those strings itself.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// An artist or album suggested to grow the library from a playlist, awaiting review.
/// </summary>
public class LibraryExpansionRecommendation
{
    public int Id { get; set; }
    public string? AlbumTitle { get; set; }
    public string ArtistName { get; set; } = string.Empty;
    public double AverageSimilarity { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? ExplanationText { get; set; }
    public string? ExternalDescriptorSummary { get; set; }
    public string? ExternalLookupUrl { get; set; }
    public string? ExternalRecommendedTrackTitle { get; set; }
    public string InputSnapshotHash { get; set; } = string.Empty;
    public int MatchCount { get; set; }
    public int NormalizedConfidence { get; set; }
    public int PlaylistId { get; set; }
    public string? ProviderName { get; set; }
    public string RecommendationSource { get; set; } = "library-similarity";
    public string RecommendationType { get; set; } = string.Empty;
    public string ReviewStatus { get; set; } = "pending";
    public DateTime? ReviewedAt { get; set; }
    /// <summary>
    /// Optional; SampleTrack is the navigation for it and stays null when no id is set.
    /// </summary>
    public int? SampleTrackId { get; set; }
    public string? SampleTrackTitle { get; set; }
    public string? SeedSummary { get; set; }

    public Playlist Playlist { get; set; } = null!;
    public Track? SampleTrack { get; set; }
}
