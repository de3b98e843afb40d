/*
 * Builds advice for one pending enrichment by pairing each field it would change with what other
 * pending sources for the same track propose for that field. Field rows come from
 * EnrichmentFieldSelection.BuildRows for this proposal and for each qualifying other one, and are
 * matched by Field. A field yields advice only when some other source has a row for it with a
 * different canonical value. The labels and the closing action then depend on whether this source
 * or a disagreeing one is MusicBrainz.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Review advice for one pending enrichment: the fields it would change on which another pending
/// source for the same track proposes something else. MusicBrainz is matched to the recording, so
/// where it disagrees with another provider its value is the one to prefer.
/// </summary>
public sealed class EnrichmentReviewAssistanceService : IEnrichmentReviewAssistanceService
{
    private const string MusicBrainzSource = "musicbrainz";

    public EnrichmentReviewAdvice BuildAdvice(
        PendingEnrichmentDto pendingEnrichment,
        IReadOnlyList<PendingEnrichmentDto> relatedPendingEnrichments)
    {
        // Another pending proposal counts only when it is for the same track, is not this record,
        // and comes from a different source, compared without regard to case.
        var others = relatedPendingEnrichments
            .Where(o => o.TrackId == pendingEnrichment.TrackId && o.EnrichmentId != pendingEnrichment.EnrichmentId
                && !string.Equals(o.Source, pendingEnrichment.Source, StringComparison.OrdinalIgnoreCase))
            .Select(o => (o.Source, Rows: EnrichmentFieldSelection.BuildRows(o.ProposedData, o.CurrentSnapshot)))
            .ToList();
        var isMusicBrainz = IsMusicBrainz(pendingEnrichment.Source);
        var advice = new List<EnrichmentFieldAdvice>();
        foreach (var row in EnrichmentFieldSelection.BuildRows(pendingEnrichment.ProposedData, pendingEnrichment.CurrentSnapshot).Where(r => r.HasChange))
        {
            // A source with no row for the field is ignored. Values compare through Canonical, so
            // "Rock, Pop" and "pop,rock" agree and give no advice.
            var disagreeing = others
                .Select(o => (o.Source, Row: o.Rows.FirstOrDefault(r => r.Field == row.Field)))
                .Where(o => o.Row is not null && Canonical(o.Row.ProposedValue) != Canonical(row.ProposedValue))
                .ToList();
            if (disagreeing.Count == 0)
                continue;
            // Example: a lastfm proposal that musicbrainz disagrees with gets "Prefer MusicBrainz"
            // and PreferOtherSource. A musicbrainz proposal gets "Prefer this value", and two
            // sources that are not MusicBrainz get "Sources disagree".
            var preferOther = !isMusicBrainz && disagreeing.Any(d => IsMusicBrainz(d.Source));
            var label = preferOther ? "Prefer MusicBrainz" : isMusicBrainz ? "Prefer this value" : "Sources disagree";
            var reason = string.Join("; ", disagreeing.Select(d => $"{d.Source} proposes {d.Row!.ProposedValue}")) + ".";
            advice.Add(new EnrichmentFieldAdvice(row.Name ?? row.Field.ToString(), label, reason, RequiresCarefulReview: true, PreferOtherSource: preferOther));
        }

        // With no disagreeing field, the summary and action are empty strings and the advice list
        // is empty.
        if (advice.Count == 0)
            return new EnrichmentReviewAdvice(string.Empty, string.Empty, advice);
        var fields = string.Join(", ", advice.Select(a => a.FieldName));
        var summary = $"{advice.Count} field(s) differ from other pending sources for this track: {fields}.";
        var action = advice.Any(a => a.PreferOtherSource)
            ? $"Leave {string.Join(", ", advice.Where(a => a.PreferOtherSource).Select(a => a.FieldName))} to MusicBrainz and accept only the other fields here."
            : isMusicBrainz
                ? "MusicBrainz is matched to the recording: accept its values and reject the other sources' values for these fields."
                : "Compare the values and accept the fields this source gets right; the other proposals stay pending for their own review.";
        return new EnrichmentReviewAdvice(summary, action, advice);
    }

    private static bool IsMusicBrainz(string source) => string.Equals(source, MusicBrainzSource, StringComparison.OrdinalIgnoreCase);

    /// <summary>Comma-separated values compared as a set, ignoring case and order.</summary>
    private static string Canonical(string? value) => string.Join(",", (value ?? string.Empty)
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Select(v => v.ToLowerInvariant()).Order(StringComparer.Ordinal));
}
