/*
 * Holds pairwise tag similarity scores in an in-memory cache and keeps it in step with the
 * tag_semantic_similarity table. InitialiseAsync loads every stored row into the cache.
 * ComputeTagSimilaritiesAsync asks the configured provider for new scores, then writes them to
 * both the table and the cache. Until one of those two methods runs, LookupSimilarity returns null
 * for every pair.
 */
using System.Collections.Concurrent;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.SimilarityEngine.Providers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Keeps the stored tag similarities (tag_semantic_similarity) in memory for lookups, and computes
/// new ones through the provider UserPreferences.SemanticTagProvider names ("none", the default,
/// or a name no registered provider has, computes nothing). Pairs are kept in both orders and
/// compared without case.
/// </summary>
public sealed class SemanticTagService(
    IDbContextFactory<PelvaZoDbContext> factory,
    IEnumerable<ISemanticTagProvider> providers,
    ILogger<SemanticTagService> logger) : ISemanticTagService
{
    /// <summary>
    /// Keyed by Key(): both tags and the type are lowercased, and the tags are sorted into one
    /// order.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string, string), double> _cache = new();

    public async Task InitialiseAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        foreach (var row in await db.TagSemanticSimilarities.AsNoTracking().ToListAsync(ct))
            Store(row.Tag1, row.Tag2, row.TagType, row.SimilarityScore);
    }

    public double? LookupSimilarity(string tag1, string tag2, string tagType) =>
        _cache.TryGetValue(Key(tag1, tag2, tagType), out var score) ? score : null;

    public async Task ComputeTagSimilaritiesAsync(string tagType, IEnumerable<string> tags, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // The provider name comes from the preferences row with the lowest Id. With no rows it is
        // null, which matches no provider.
        var name = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id)
            .Select(p => p.SemanticTagProvider).FirstOrDefaultAsync(ct);
        var provider = providers.FirstOrDefault(p => string.Equals(p.ProviderName, name, StringComparison.OrdinalIgnoreCase));
        // For example, ["Rock", "rock", " ", "Pop"] becomes ["Rock", "Pop"]. With fewer than two
        // tags there is no pair to score.
        var distinct = tags.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (provider is null || distinct.Count < 2) return;

        var results = await provider.ComputeAsync(tagType, distinct, ct);
        var now = DateTime.UtcNow;
        foreach (var result in results)
        {
            // Rows are saved in sorted tag order, so the existing row is found whichever order the
            // provider returned the pair in.
            var (a, b) = Ordered(result.Tag1, result.Tag2);
            var row = await db.TagSemanticSimilarities.FirstOrDefaultAsync(
                s => s.TagType == tagType && s.Tag1 == a && s.Tag2 == b, ct);
            if (row is null)
                db.TagSemanticSimilarities.Add(row = new TagSemanticSimilarity { Tag1 = a, Tag2 = b, TagType = tagType });
            // An existing row is overwritten. Every row in one call gets the same ComputedAt.
            row.SimilarityScore = result.SimilarityScore;
            row.Provider = provider.ProviderName;
            row.ComputedAt = now;
            Store(a, b, tagType, result.SimilarityScore);
        }
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Stored {Count} {TagType} tag similarities from {Provider}", results.Count, tagType, provider.ProviderName);
    }

    private void Store(string tag1, string tag2, string tagType, double score) =>
        _cache[Key(tag1, tag2, tagType)] = score;

    private static (string, string, string) Key(string tag1, string tag2, string tagType)
    {
        var (a, b) = Ordered(tag1, tag2);
        // For example, Key("Rock", "jazz", "Genre") becomes ("jazz", "rock", "genre").
        return (a.ToLowerInvariant(), b.ToLowerInvariant(), tagType.ToLowerInvariant());
    }

    /// <summary>
    /// Tags that are equal apart from case keep their given order. Key lowercases them anyway.
    /// </summary>
    private static (string, string) Ordered(string tag1, string tag2) =>
        string.Compare(tag1, tag2, StringComparison.OrdinalIgnoreCase) <= 0 ? (tag1, tag2) : (tag2, tag1);
}
