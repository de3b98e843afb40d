/*
 * Mutable class implementing IAiCachedOutputEntry that holds the summary text produced for one
 * artist and album, alongside normalized copies of both names, the producing provider, a hash of
 * the inputs and the generation and update times.
 */
namespace PelvaZo.Domain.Models;

public class AlbumSummaryCacheEntry : IAiCachedOutputEntry
{
    public int Id { get; set; }
    public string ArtistName { get; set; } = string.Empty;
    public string ArtistNameNormalized { get; set; } = string.Empty;
    public string AlbumTitle { get; set; } = string.Empty;
    public string AlbumTitleNormalized { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public string SummaryText { get; set; } = string.Empty;
    public string InputSnapshotHash { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
