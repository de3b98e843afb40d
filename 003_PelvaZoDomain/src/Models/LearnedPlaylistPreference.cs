/*
 * Per-playlist, per-dimension record pairing a current weight with a suggested one, along with
 * confidence, positive and negative signal counts, an input hash and a review status.
 */
namespace PelvaZo.Domain.Models;

public class LearnedPlaylistPreference
{
    public int Id { get; set; }

    public int PlaylistId { get; set; }

    public string DimensionName { get; set; } = string.Empty;

    public double CurrentWeight { get; set; }

    public double SuggestedWeight { get; set; }

    public int NormalizedConfidence { get; set; }

    public int PositiveSignalCount { get; set; }

    public int NegativeSignalCount { get; set; }

    public string InputSnapshotHash { get; set; } = string.Empty;

    public string? ExplanationText { get; set; }

    public string ReviewStatus { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Nullable, so it stays null until a review time is set.
    /// </summary>
    public DateTime? ReviewedAt { get; set; }

    public Playlist? Playlist { get; set; }
}
