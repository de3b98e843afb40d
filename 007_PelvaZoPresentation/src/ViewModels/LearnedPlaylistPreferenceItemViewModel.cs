/*
 * Presents one learned playlist-preference suggestion as read-only display text. All inputs are
 * set once through init properties. Every display string is recomputed from them on each read:
 * weights become percentages, signal counts become summaries, and review status and timestamps
 * become activity text. Confidence and provenance formatting is delegated to AiPresentationText.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

public sealed class LearnedPlaylistPreferenceItemViewModel
{
    public int Id { get; init; }
    public string DimensionName { get; init; } = string.Empty;
    public string DimensionDisplay { get; init; } = string.Empty;
    public double CurrentWeight { get; init; }
    public double SuggestedWeight { get; init; }
    public int NormalizedConfidence { get; init; }
    public int PositiveSignalCount { get; init; }
    public int NegativeSignalCount { get; init; }
    public string ExplanationText { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? ReviewedAt { get; init; }
    public string ReviewStatus { get; init; } = string.Empty;

    /// <summary>
    /// Weights are fractions, so 0.25 shows as "25%" and 0.125 as "12.5%".
    /// </summary>
    public string CurrentWeightDisplay =>
        $"{CurrentWeight * 100:0.#}%";

    public string SuggestedWeightDisplay =>
        $"{SuggestedWeight * 100:0.#}%";

    /// <summary>
    /// The three format sections give a positive delta a "+", a negative one a "-", and zero a bare
    /// "0". For example, current 0.2 and suggested 0.35 gives "+15%".
    /// </summary>
    public string WeightDeltaDisplay =>
        $"{(SuggestedWeight - CurrentWeight) * 100:+0.#;-0.#;0}%";

    public string ConfidenceDisplay =>
        AiPresentationText.FormatConfidenceDisplay(NormalizedConfidence);

    public string ProvenanceDisplay =>
        AiPresentationText.FormatProvenanceDisplay("Listener model", NormalizedConfidence);

    public string SignalDisplay =>
        $"{PositiveSignalCount} positive / {NegativeSignalCount} negative signals";

    public string SignalSummaryDisplay
    {
        get
        {
            int totalSignals = PositiveSignalCount + NegativeSignalCount;
            // Equal counts, including both zero, read as mixed, so no signals gives "0 mixed
            // signals".
            if (PositiveSignalCount == NegativeSignalCount)
            {
                return $"{totalSignals} mixed signals";
            }

            return PositiveSignalCount > NegativeSignalCount
                ? $"{totalSignals} signals leaning positive"
                : $"{totalSignals} signals leaning negative";
        }
    }

    public bool IsPending =>
        string.Equals(ReviewStatus, "pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The match is exact and lowercase. Any other value, including the empty default, displays as
    /// "Pending".
    /// </summary>
    public string ReviewStatusDisplay => ReviewStatus switch
    {
        "approved" => "Approved",
        "rejected" => "Rejected",
        "stale" => "Stale",
        _ => "Pending"
    };

    /// <summary>
    /// Stored times are treated as UTC whatever their Kind and shown in local time. A reviewed item
    /// shows its status and review time; otherwise it shows "Suggested" and the creation time.
    /// </summary>
    public string ActivityDisplay => ReviewedAt is { } reviewedAt
        ? $"{ReviewStatusDisplay} {DateTime.SpecifyKind(reviewedAt, DateTimeKind.Utc).ToLocalTime():yyyy-MM-dd HH:mm}"
        : $"Suggested {DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc).ToLocalTime():yyyy-MM-dd HH:mm}";
}
