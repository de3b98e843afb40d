/*
 * A read-only display model for one library-expansion recommendation. Init-only properties carry
 * the stored data, and computed properties turn it into labels. Two checks drive most labels:
 * whether RecommendationType equals "album" and whether RecommendationSource equals
 * "external-discovery", both compared ignoring case. Confidence and provenance text come from
 * AiPresentationText. Timestamps are taken as UTC and shown in local time.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

public sealed class LibraryExpansionRecommendationItemViewModel
{
    public int Id { get; init; }

    public string RecommendationType { get; init; } = string.Empty;

    /// <summary>
    /// This default counts as in-library, because IsExternalRecommendation matches only
    /// "external-discovery".
    /// </summary>
    public string RecommendationSource { get; init; } = "library-similarity";

    public string? ProviderName { get; init; }

    public string? ExternalLookupUrl { get; init; }

    public string? ExternalRecommendedTrackTitle { get; init; }

    public string? ExternalDescriptorSummary { get; init; }

    public string ArtistName { get; init; } = string.Empty;

    public string? AlbumTitle { get; init; }

    public int? SampleTrackId { get; init; }

    public string? SampleTrackTitle { get; init; }

    public double AverageSimilarity { get; init; }

    public int MatchCount { get; init; }

    /// <summary>
    /// Passed unchanged to AiPresentationText for both the confidence and the provenance labels.
    /// </summary>
    public int NormalizedConfidence { get; init; }

    public string? SeedSummary { get; init; }

    public string? ExplanationText { get; init; }

    /// <summary>
    /// Matched case-sensitively in ReviewStatusDisplay. Empty or unrecognised values show as
    /// "Pending".
    /// </summary>
    public string ReviewStatus { get; init; } = string.Empty;

    /// <summary>
    /// Treated as UTC whatever its Kind, then converted to local time in ActivityDisplay.
    /// </summary>
    public DateTime CreatedAt { get; init; }

    public DateTime? ReviewedAt { get; init; }

    /// <summary>
    /// Only the "album" type shows the album title, falling back to "Unknown album". Any other
    /// type, including empty, is shown as an artist.
    /// </summary>
    public string TitleDisplay => string.Equals(RecommendationType, "album", StringComparison.OrdinalIgnoreCase)
        ? AlbumTitle ?? "Unknown album"
        : ArtistName;

    public string SubtitleDisplay => string.Equals(RecommendationType, "album", StringComparison.OrdinalIgnoreCase)
        ? ArtistName
        : (IsExternalRecommendation ? "External artist recommendation" : "Artist recommendation");

    /// <summary>
    /// Yields one of four labels: album or artist, each with or without the "External" prefix.
    /// </summary>
    public string RecommendationTypeDisplay => string.Equals(RecommendationType, "album", StringComparison.OrdinalIgnoreCase)
        ? (IsExternalRecommendation ? "External album" : "Album")
        : (IsExternalRecommendation ? "External artist" : "Artist");

    public string ConfidenceDisplay => AiPresentationText.FormatConfidenceDisplay(NormalizedConfidence);

    /// <summary>
    /// External items are labelled by their provider name. In-library items always use the fixed
    /// "Library similarity" label.
    /// </summary>
    public string ProvenanceDisplay => IsExternalRecommendation
        ? AiPresentationText.FormatProvenanceDisplay(BuildExternalProviderLabel(ProviderName), NormalizedConfidence)
        : AiPresentationText.FormatProvenanceDisplay("Library similarity", NormalizedConfidence);

    /// <summary>
    /// For example, an in-library item with MatchCount 1 and AverageSimilarity 87.24 shows "1
    /// supporting match · avg 87.2% similarity". An external item with MatchCount 3 shows "3
    /// supporting discovery cues".
    /// </summary>
    public string MatchDisplay => IsExternalRecommendation
        ? $"{MatchCount} supporting discovery cue{(MatchCount == 1 ? string.Empty : "s")}"
        : $"{MatchCount} supporting match{(MatchCount == 1 ? string.Empty : "es")} · avg {AverageSimilarity:0.#}% similarity";

    /// <summary>
    /// Keys off the title, while HasSampleTrack keys off SampleTrackId, so the two can disagree.
    /// </summary>
    public string SampleDisplay => !string.IsNullOrWhiteSpace(SampleTrackTitle)
        ? "Sample track: " + SampleTrackTitle
        : (IsExternalRecommendation
            ? "No in-library sample track is available for this external discovery yet."
            : "No sample track available");

    /// <summary>
    /// Empty when there is no title. HasExternalRecommendedTrack applies the same check.
    /// </summary>
    public string ExternalRecommendedTrackDisplay => !string.IsNullOrWhiteSpace(ExternalRecommendedTrackTitle)
        ? "Start with: " + ExternalRecommendedTrackTitle
        : string.Empty;

    public string ExternalDescriptorDisplay => !string.IsNullOrWhiteSpace(ExternalDescriptorSummary)
        ? "Discovery notes: " + ExternalDescriptorSummary
        : string.Empty;

    public bool HasSampleTrack => SampleTrackId.HasValue;

    public bool HasExternalLookup => !string.IsNullOrWhiteSpace(ExternalLookupUrl);

    public bool HasExternalRecommendedTrack => !string.IsNullOrWhiteSpace(ExternalRecommendedTrackTitle);

    public bool HasExternalDescriptorSummary => !string.IsNullOrWhiteSpace(ExternalDescriptorSummary);

    public bool IsExternalRecommendation => string.Equals(RecommendationSource, "external-discovery", StringComparison.OrdinalIgnoreCase);

    public string SourceBadgeDisplay => IsExternalRecommendation
        ? "External discovery"
        : "In-library signal";

    public string SaveActionDisplay => IsExternalRecommendation
        ? "Add to Watchlist"
        : "Save for Later";

    /// <summary>
    /// Saved items read "Watchlisted" for external sources, matching the "Add to Watchlist" action
    /// label.
    /// </summary>
    public string ReviewStatusDisplay => ReviewStatus switch
    {
        "saved" => IsExternalRecommendation ? "Watchlisted" : "Saved",
        "dismissed" => "Dismissed",
        "stale" => "Stale",
        _ => "Pending"
    };

    /// <summary>
    /// SpecifyKind relabels the stored value as UTC without shifting it, and ToLocalTime then
    /// converts it. When ReviewedAt is set it takes precedence over CreatedAt.
    /// </summary>
    public string ActivityDisplay => ReviewedAt.HasValue
        ? $"{ReviewStatusDisplay} {DateTime.SpecifyKind(ReviewedAt.Value, DateTimeKind.Utc).ToLocalTime():yyyy-MM-dd HH:mm}"
        : $"Suggested {DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc).ToLocalTime():yyyy-MM-dd HH:mm}";

    /// <summary>
    /// A null or blank name gives a generic label. The switch is case-sensitive, so any other
    /// value, for example "local", becomes "local discovery".
    /// </summary>
    private static string BuildExternalProviderLabel(string? providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName))
        {
            return "External discovery";
        }

        return providerName switch
        {
            "anthropic" => "Anthropic discovery",
            "anthropic-cli" => "Anthropic CLI discovery",
            "copilot-cli" => "Copilot CLI discovery",
            "ollama" => "Ollama discovery",
            _ => providerName + " discovery"
        };
    }
}
