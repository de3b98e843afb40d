using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.LibraryBrowsing;

/// <summary>
/// Finds tracks whose genres, subgenres, moods or themes mean what a search query says, using the
/// library's own tag vocabulary and its stored tag similarities. Off unless semantic search is
/// enabled in the preferences.
/// </summary>
public sealed class SemanticTrackSearchService(IDbContextFactory<PelvaZoDbContext> contextFactory) : ISemanticTrackSearchService
{
    /// <summary>Tags related to the query below this (0-1) are not used.</summary>
    private const double MinTagScore = 0.6;

    /// <summary>
    /// A tag equal to the query scores 1, a tag whose words stand in the query (or the reverse)
    /// 0.8, and a tag stored as similar to either of those its similarity times theirs. A track
    /// scores its best tag times that tag's confidence, on 0-100; Source names the tag.
    /// </summary>
    public async Task<IReadOnlyList<SemanticTrackMatch>> FindMatchesAsync(string query, int maxResults = 20, CancellationToken cancellationToken = default)
    {
        var phrase = TagNormalizationDefaults.Clean(query ?? string.Empty);
        if (phrase.Length == 0 || maxResults <= 0)
            return [];
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var enabled = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id)
            .Select(p => (bool?)p.EnableSemanticSearch).FirstOrDefaultAsync(cancellationToken);
        if (enabled != true)
            return [];

        var tags = new List<(int TrackId, string Tag, int Confidence)>();
        tags.AddRange((await db.TrackGenres.AsNoTracking().Select(g => new { g.TrackId, g.Genre, g.Confidence }).ToListAsync(cancellationToken)).Select(x => (x.TrackId, x.Genre, x.Confidence)));
        tags.AddRange((await db.TrackSubgenres.AsNoTracking().Select(g => new { g.TrackId, g.Subgenre, g.Confidence }).ToListAsync(cancellationToken)).Select(x => (x.TrackId, x.Subgenre, x.Confidence)));
        tags.AddRange((await db.TrackMoods.AsNoTracking().Select(m => new { m.TrackId, m.Mood, m.Confidence }).ToListAsync(cancellationToken)).Select(x => (x.TrackId, x.Mood, x.Confidence)));
        tags.AddRange((await db.TrackThemes.AsNoTracking().Select(t => new { t.TrackId, t.Theme, t.Confidence }).ToListAsync(cancellationToken)).Select(x => (x.TrackId, x.Theme, x.Confidence)));

        var padded = $" {phrase} ";
        var tagScores = new Dictionary<string, double>();
        foreach (var key in tags.Select(t => TagNormalizationDefaults.Clean(t.Tag)).Where(k => k.Length > 0).Distinct())
        {
            if (key == phrase) tagScores[key] = 1.0;
            else if (padded.Contains($" {key} ") || $" {key} ".Contains(padded)) tagScores[key] = 0.8;
        }
        var similarities = await db.TagSemanticSimilarities.AsNoTracking().ToListAsync(cancellationToken);
        var anchors = new Dictionary<string, double>(tagScores) { [phrase] = 1.0 };
        foreach (var pair in similarities)
        {
            var (a, b) = (TagNormalizationDefaults.Clean(pair.Tag1), TagNormalizationDefaults.Clean(pair.Tag2));
            if (anchors.TryGetValue(a, out var viaA)) tagScores[b] = Math.Max(tagScores.GetValueOrDefault(b), viaA * pair.SimilarityScore);
            if (anchors.TryGetValue(b, out var viaB)) tagScores[a] = Math.Max(tagScores.GetValueOrDefault(a), viaB * pair.SimilarityScore);
        }

        var hidden = (await db.Tracks.AsNoTracking().Where(t => t.IsHidden).Select(t => t.Id).ToListAsync(cancellationToken)).ToHashSet();
        return tags
            .Where(t => !hidden.Contains(t.TrackId))
            .Select(t => (t.TrackId, t.Tag, t.Confidence, TagScore: tagScores.GetValueOrDefault(TagNormalizationDefaults.Clean(t.Tag))))
            .Where(t => t.TagScore >= MinTagScore)
            .Select(t => (t.TrackId, t.Tag, Score: t.TagScore * t.Confidence))
            .GroupBy(t => t.TrackId)
            .Select(g => g.MaxBy(t => t.Score))
            .OrderByDescending(t => t.Score).ThenBy(t => t.TrackId)
            .Take(maxResults)
            .Select(t => new SemanticTrackMatch(t.TrackId, Math.Round(t.Score, 1), t.Tag))
            .ToList();
    }
}
