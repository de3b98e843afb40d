using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Genre, subgenre and mood normalization over the tag_normalization_mappings table (built-in
/// seed rows plus the user's own). Lookups are synchronous against an in-memory copy of the table
/// that every save or delete refreshes.
/// </summary>
public sealed class TagNormalizationService : ITagNormalizationService
{
    /// <summary>Semantic scores below this are not offered as suggestions.</summary>
    private const double MinSemanticSuggestionScore = 0.9;

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly ILogger<TagNormalizationService>? _logger;
    private readonly object _cacheLock = new();
    private Dictionary<(string TagType, string RawKey), string>? _cache;

    public TagNormalizationService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        ILogger<TagNormalizationService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public IReadOnlyList<string> SupportedTagTypes => TagNormalizationDefaults.SupportedTagTypes;

    /// <summary>
    /// A mapped value gives its canonical form; an unmapped genre, subgenre or mood gives its
    /// cleaned, display-cased form ("  hip_hop " and "Hip Hop" both give "Hip Hop"). Other tag
    /// types are only trimmed. Null or blank input gives null.
    /// </summary>
    public string? Normalize(string? tagValue, string tagType)
    {
        if (string.IsNullOrWhiteSpace(tagValue))
            return null;
        var type = tagType.Trim().ToLowerInvariant();
        var key = TagNormalizationDefaults.Clean(tagValue);
        if (GetCache().TryGetValue((type, key), out var canonical))
            return canonical;
        return SupportedTagTypes.Contains(type) ? TagNormalizationDefaults.ToDisplayCase(key) : tagValue.Trim();
    }

    public bool AreEquivalent(string? left, string? right, string tagType)
    {
        var l = Normalize(left, tagType);
        var r = Normalize(right, tagType);
        return l is null || r is null ? l is null && r is null : string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<TagNormalizationMappingInfo>> GetMappingsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var types = SupportedTagTypes.ToList();
        var mappings = await db.TagNormalizationMappings.AsNoTracking()
            .Where(m => types.Contains(m.TagType))
            .OrderBy(m => m.TagType).ThenBy(m => m.RawValueNormalized)
            .ToListAsync(cancellationToken);
        var counts = new Dictionary<string, List<(string Value, int Count)>>();
        foreach (var type in types)
            counts[type] = await CountValuesAsync(db, type, cancellationToken);
        return mappings.Select(m => ToInfo(m, counts[m.TagType])).ToList();
    }

    /// <summary>
    /// Suggests mappings for one tag type from the library's own values: spellings that differ
    /// only in case, spacing or punctuation, spellings that differ only in separators ("hip-hop",
    /// "hiphop"), and pairs with a stored semantic similarity of at least 0.9. The less used value
    /// maps to the more used one, and values that already have a mapping are left out.
    /// </summary>
    public async Task<IReadOnlyList<TagNormalizationSuggestionInfo>> GetSuggestedMappingsAsync(string tagType, CancellationToken cancellationToken = default)
    {
        var type = RequireSupportedType(tagType);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var values = await CountValuesAsync(db, type, cancellationToken);
        var mappedKeys = (await db.TagNormalizationMappings.AsNoTracking()
                .Where(m => m.TagType == type).Select(m => m.RawValueNormalized).ToListAsync(cancellationToken))
            .ToHashSet();
        var suggestions = new Dictionary<string, TagNormalizationSuggestionInfo>(StringComparer.Ordinal);

        void Suggest((string Value, int Count) raw, (string Value, int Count) canonical, double score, string basis)
        {
            if (raw.Value == canonical.Value || mappedKeys.Contains(TagNormalizationDefaults.Clean(raw.Value)) || suggestions.ContainsKey(raw.Value))
                return;
            suggestions[raw.Value] = new TagNormalizationSuggestionInfo(
                type, raw.Value, canonical.Value, score, raw.Count, canonical.Count, basis);
        }

        void SuggestGroups(Func<string, string> key, double score, string basis)
        {
            foreach (var group in values.GroupBy(v => key(v.Value)).Where(g => g.Key.Length > 0 && g.Count() > 1))
            {
                var ranked = group.OrderByDescending(v => v.Count).ThenBy(v => v.Value, StringComparer.Ordinal).ToList();
                foreach (var variant in ranked.Skip(1))
                    Suggest(variant, ranked[0], score, basis);
            }
        }

        SuggestGroups(TagNormalizationDefaults.Clean, 1.0, "Same tag apart from case, spacing or punctuation");
        SuggestGroups(v => new string(v.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()), 0.95,
            "Same letters with different separators");

        // Semantic scores are stored per spelling ignoring case; the most used spelling stands for the rest.
        var byValue = values.GroupBy(v => v.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.MaxBy(v => v.Count), StringComparer.OrdinalIgnoreCase);
        var semantic = await db.TagSemanticSimilarities.AsNoTracking()
            .Where(s => s.TagType.ToLower() == type && s.SimilarityScore >= MinSemanticSuggestionScore)
            .ToListAsync(cancellationToken);
        foreach (var pair in semantic.OrderByDescending(s => s.SimilarityScore))
        {
            if (!byValue.TryGetValue(pair.Tag1, out var first) || !byValue.TryGetValue(pair.Tag2, out var second))
                continue;
            var (raw, canonical) = first.Count < second.Count || (first.Count == second.Count && string.CompareOrdinal(first.Value, second.Value) > 0)
                ? (first, second) : (second, first);
            Suggest(raw, canonical, pair.SimilarityScore, $"Semantic similarity ({pair.Provider})");
        }

        return suggestions.Values
            .OrderByDescending(s => s.SimilarityScore).ThenByDescending(s => s.RawValueCount)
            .ThenBy(s => s.RawValue, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Creates the mapping, or replaces the canonical value and provenance of the mapping already
    /// stored for the same cleaned raw value.
    /// </summary>
    public async Task<TagNormalizationMappingInfo> SaveMappingAsync(
        string tagType,
        string rawValue,
        string canonicalValue,
        string provenance,
        CancellationToken cancellationToken = default)
    {
        var type = RequireSupportedType(tagType);
        if (string.IsNullOrWhiteSpace(rawValue) || string.IsNullOrWhiteSpace(canonicalValue))
            throw new ArgumentException("Both the raw value and the canonical value are required.");

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rawKey = TagNormalizationDefaults.Clean(rawValue);
        var canonical = canonicalValue.Trim();
        var now = DateTime.UtcNow;
        var mapping = await db.TagNormalizationMappings
            .FirstOrDefaultAsync(m => m.TagType == type && m.RawValueNormalized == rawKey, cancellationToken);
        if (mapping is null)
        {
            mapping = new TagNormalizationMapping { TagType = type, RawValueNormalized = rawKey, CreatedAt = now };
            db.TagNormalizationMappings.Add(mapping);
        }
        mapping.RawValue = rawValue.Trim();
        mapping.CanonicalValue = canonical;
        mapping.CanonicalValueNormalized = TagNormalizationDefaults.Clean(canonical);
        mapping.Provenance = string.IsNullOrWhiteSpace(provenance) ? "manual" : provenance.Trim();
        mapping.UpdatedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        InvalidateCache();

        return ToInfo(mapping, await CountValuesAsync(db, type, cancellationToken));
    }

    /// <summary>Built-in mappings come with the schema and cannot be removed.</summary>
    public async Task DeleteMappingAsync(int mappingId, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var mapping = await db.TagNormalizationMappings.FirstOrDefaultAsync(m => m.Id == mappingId, cancellationToken);
        if (mapping is null)
            return;
        if (mapping.Provenance == TagNormalizationDefaults.BuiltInProvenance)
            throw new InvalidOperationException("Built-in mappings cannot be removed.");
        db.TagNormalizationMappings.Remove(mapping);
        await db.SaveChangesAsync(cancellationToken);
        InvalidateCache();
    }

    /// <summary>
    /// Rewrites every stored genre, subgenre and mood row whose cleaned value has a mapping to the
    /// mapping's canonical value. Where a track already holds the canonical value from the same
    /// source, the variant row is deleted instead. Returns the rows changed or deleted.
    /// </summary>
    public async Task<int> ApplyMappingsToLibraryAsync(CancellationToken cancellationToken = default)
    {
        InvalidateCache();
        var cache = GetCache();
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var changed = 0;
        changed += Apply(await db.TrackGenres.ToListAsync(cancellationToken), "genre", g => g.Genre, (g, v) => g.Genre = v, g => g.TrackId, g => g.Source, db);
        changed += Apply(await db.TrackSubgenres.ToListAsync(cancellationToken), "subgenre", s => s.Subgenre, (s, v) => s.Subgenre = v, s => s.TrackId, s => s.Source, db);
        changed += Apply(await db.TrackMoods.ToListAsync(cancellationToken), "mood", m => m.Mood, (m, v) => m.Mood = v, m => m.TrackId, m => m.Source, db);
        await db.SaveChangesAsync(cancellationToken);
        _logger?.LogInformation("Tag normalization rewrote {Count} stored tag rows.", changed);
        return changed;

        int Apply<T>(List<T> rows, string type, Func<T, string> get, Action<T, string> set,
            Func<T, int> trackId, Func<T, string?> source, PelvaZoDbContext context) where T : class
        {
            var count = 0;
            var kept = rows.Select(r => (trackId(r), get(r), source(r))).ToHashSet();
            foreach (var row in rows)
            {
                var value = get(row);
                if (!cache.TryGetValue((type, TagNormalizationDefaults.Clean(value)), out var canonical) || canonical == value)
                    continue;
                kept.Remove((trackId(row), value, source(row)));
                if (!kept.Add((trackId(row), canonical, source(row))))
                    context.Remove(row);
                else
                    set(row, canonical);
                count++;
            }
            return count;
        }
    }

    private string RequireSupportedType(string tagType)
    {
        var type = (tagType ?? string.Empty).Trim().ToLowerInvariant();
        if (!SupportedTagTypes.Contains(type))
            throw new ArgumentException($"Unsupported tag type '{tagType}'. Supported: {string.Join(", ", SupportedTagTypes)}.");
        return type;
    }

    /// <summary>Distinct stored values of one tag type with their row counts.</summary>
    private static async Task<List<(string Value, int Count)>> CountValuesAsync(PelvaZoDbContext db, string type, CancellationToken ct)
    {
        var rows = type switch
        {
            "genre" => await db.TrackGenres.GroupBy(g => g.Genre).Select(g => new { g.Key, Count = g.Count() }).ToListAsync(ct),
            "subgenre" => await db.TrackSubgenres.GroupBy(s => s.Subgenre).Select(g => new { g.Key, Count = g.Count() }).ToListAsync(ct),
            "mood" => await db.TrackMoods.GroupBy(m => m.Mood).Select(g => new { g.Key, Count = g.Count() }).ToListAsync(ct),
            _ => [],
        };
        return rows.Where(r => !string.IsNullOrWhiteSpace(r.Key)).Select(r => (r.Key, r.Count)).ToList();
    }

    /// <summary>ImpactedRowCount counts the stored rows that applying this mapping would rewrite.</summary>
    private static TagNormalizationMappingInfo ToInfo(TagNormalizationMapping m, List<(string Value, int Count)> values) =>
        new(m.Id, m.TagType, m.RawValue, m.CanonicalValue, m.Provenance,
            m.Provenance == TagNormalizationDefaults.BuiltInProvenance,
            values.Where(v => v.Value != m.CanonicalValue && TagNormalizationDefaults.Clean(v.Value) == m.RawValueNormalized)
                .Sum(v => v.Count));

    private void InvalidateCache()
    {
        lock (_cacheLock)
            _cache = null;
    }

    /// <summary>
    /// Loads the mapping table once; when the database cannot be read the built-in seed mappings
    /// stand in, so normalization keeps working.
    /// </summary>
    private Dictionary<(string TagType, string RawKey), string> GetCache()
    {
        lock (_cacheLock)
        {
            if (_cache is not null)
                return _cache;
            IEnumerable<TagNormalizationMapping> rows;
            try
            {
                using var db = _contextFactory.CreateDbContext();
                rows = db.TagNormalizationMappings.AsNoTracking().ToList();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Tag normalization mappings could not be loaded; using the built-in ones.");
                rows = TagNormalizationDefaults.SeedMappings;
            }
            var cache = new Dictionary<(string, string), string>();
            foreach (var row in rows)
                cache[(row.TagType.ToLowerInvariant(), row.RawValueNormalized)] = row.CanonicalValue;
            return _cache = cache;
        }
    }
}
