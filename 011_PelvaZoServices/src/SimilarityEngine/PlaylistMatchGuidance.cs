/*
 * Turns playlist-build counts and the scored candidate pool into one guidance sentence, or null
 * when the limit was met. Checks run in order: the pool is too small, AI Review is on, then a
 * suggested minimum drawn from the pool.
 */
namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Explains playlist-build shortfalls in terms of the score pool actually
/// available, without applying AI Review or triggering another search.
/// </summary>
public static class PlaylistMatchGuidance
{
    public static string? Build(
        int resultLimit,
        int existingTrackCount,
        int addedTrackCount,
        int minimum,
        IReadOnlyList<double> eligibleScores,
        bool aiReview)
    {
        var totalTracks = existingTrackCount + addedTrackCount;
        if (totalTracks >= resultLimit)
        {
            return null;
        }

        var added = $"{totalTracks:N0} of {resultLimit:N0} requested tracks met {minimum}% similarity.";
        if (existingTrackCount > 0)
        {
            added = $"Playlist has {totalTracks:N0} of {resultLimit:N0} requested tracks after adding {addedTrackCount:N0} at {minimum}% similarity.";
        }

        // Existing tracks already count toward the limit, so only the remainder must come from the
        // pool; for example, limit 50 with 20 existing needs 30.
        var additionalNeeded = resultLimit - existingTrackCount;
        if (eligibleScores.Count < additionalNeeded)
        {
            return $"{added} Only {eligibleScores.Count:N0} style-eligible candidates were scored, so lowering the minimum alone cannot reach {resultLimit:N0}. " +
                   "Broaden the seed styles or enrich missing tags.";
        }

        if (aiReview)
        {
            return $"{added} AI Review can remove matching tracks; try Assist or Off matching, or lower the minimum.";
        }

        // Takes the additionalNeeded-th best score; scores 90, 80, 70 with 2 needed give 80. The
        // earlier count check ensures the pool holds that many scores.
        var highest = eligibleScores.OrderByDescending(score => score).ElementAt(additionalNeeded - 1);
        // Flooring keeps the suggestion at or below that score, so 79.6 becomes 79.
        var suggestedMinimum = Math.Clamp((int)Math.Floor(highest), 0, 100);
        return $"{added} Lower the minimum to about {suggestedMinimum}% to allow up to {resultLimit:N0} tracks from this scored pool.";
    }
}
