/*
 * Groups the artist spellings found on tracks and in saved artist mappings into correction
 * suggestions, and looks up matching MusicBrainz artists. It also lists applied correction
 * sessions, retries their file writes through RestoreAsync, and saves or deletes single mappings.
 * Spellings are compared through Key, which gives exact identity, and MatchKey, which gives loose
 * grouping, and saved mappings are followed through ResolveName before grouping. Most public
 * methods call EnsureLocal first, and the mapping methods raise Changed after a change. _gate
 * serializes SaveMappingAsync, and _previews holds preview snapshots by id.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services;

/// <summary>
/// Artist-name corrections over the local library: spellings of one artist grouped as suggestions,
/// a preview of the tracks a standard name rewrites, applying it (optionally to the files' tags),
/// undo, and the saved artist mappings (tag_normalization_mappings rows of tag type "artist").
/// The other pieces of this class hold the preview, apply, undo and file-write steps.
/// </summary>
public sealed partial class ArtistCorrectionService
{
    /// <summary>
    /// Every mapping query here filters on this tag type, so DeleteMappingAsync cannot remove
    /// mappings kept for other tags.
    /// </summary>
    private const string ArtistTagType = "artist";
    /// <summary>
    /// Stamped as provenance on every mapping that SaveMappingAsync saves or PlanMappings plans.
    /// </summary>
    private const string UserProvenance = "manual";

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IHttpClientFactory? _httpClientFactory;
    private readonly ITagWritingService? _tagWriter;
    private readonly IRemoteModeGate? _mode;
    private readonly TimeProvider _clock;
    /// <summary>
    /// One permit, so within this instance a load, change and save of mappings in SaveMappingAsync
    /// never overlaps another one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Preview snapshots keyed by preview id.
    /// </summary>
    private readonly Dictionary<Guid, PreviewSnapshot> _previews = [];

    public ArtistCorrectionService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IHttpClientFactory? httpClientFactory = null,
        ITagWritingService? tagWriter = null,
        IRemoteModeGate? mode = null,
        TimeProvider? clock = null)
    {
        _contextFactory = contextFactory;
        _httpClientFactory = httpClientFactory;
        _tagWriter = tagWriter;
        _mode = mode;
        // The clock drives the 30-second MusicBrainz lookup timeout.
        _clock = clock ?? TimeProvider.System;
    }

    public event EventHandler? Changed;

    /// <summary>The tag writer the file steps use; with none registered every file write fails with this message.</summary>
    private ITagWritingService _tagWritingService =>
        _tagWriter ?? throw new InvalidOperationException("Writing tags to files is not available.");

    /// <summary>One saved artist mapping: its key (the normalized raw spelling), spelling, target and provenance.</summary>
    private sealed record MappingSnapshot(string Key, string RawName, string CanonicalName, string Provenance);

    /// <summary>A mapping as an apply left it; Before is null when the apply created it.</summary>
    private sealed record MappingChange(MappingSnapshot? Before, MappingSnapshot After);

    private sealed record PreviewSnapshot(
        ArtistCorrectionPreview Preview, string[] Variants, MappingSnapshot[] Before, MappingSnapshot[] After, DateTime CreatedAt)
    {
        /// <summary>
        /// A preview stays valid for 15 minutes after CreatedAt.
        /// </summary>
        public DateTime ExpiresAtUtc => CreatedAt.AddMinutes(15);
    }

    /// <summary>
    /// Shape of the MusicBrainz search JSON; ReadFromJsonAsync maps its camelCase names
    /// case-insensitively.
    /// </summary>
    private sealed record ArtistResponse(List<ArtistEntry>? Artists);

    private sealed record ArtistEntry(string Id, string Name, string? Disambiguation, string? Country);

    public async Task<IReadOnlyList<ArtistNameSuggestion>> GetSuggestionsAsync(CancellationToken ct = default, string? focusArtist = null)
    {
        EnsureLocal();

        await using PelvaZoDbContext context = await _contextFactory.CreateDbContextAsync(ct);

        // Only the two artist columns of every track are loaded, and counting happens in memory.
        var tracks = await context.Tracks
            .AsNoTracking()
            .Select(x => new { x.Artist, x.AlbumArtist })
            .ToListAsync(ct);

        // The snapshot is sorted by key; the alias map sends each normalized raw spelling to its
        // target name.
        MappingSnapshot[] mappings = Snapshot(await LoadMappingsAsync(context, ct));
        Dictionary<string, string> aliases = AliasMap(mappings);

        // Names are distinct by exact ordinal text, so "Queen" and "queen" stay separate variants.
        // Both sides of every mapping are included, even spellings no track carries any more.
        string[] names = [.. tracks
            .SelectMany(x => new[] { x.Artist, x.AlbumArtist })
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .Concat(mappings.SelectMany(x => new[] { x.RawName, x.CanonicalName }))
            .Distinct(StringComparer.Ordinal)];

        // Counts are per exact spelling; a spelling found only in mappings gets 0 from
        // GetValueOrDefault.
        Dictionary<string, int> artistCounts = tracks
            .Where(x => x.Artist is not null)
            .GroupBy(x => x.Artist!, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);

        Dictionary<string, int> albumArtistCounts = tracks
            .Where(x => x.AlbumArtist is not null)
            .GroupBy(x => x.AlbumArtist!, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);

        // A spelling with a saved mapping is grouped by the name it resolves to.
        var variants = names.Select(name => (
            MatchKey: MatchKey(ResolveName(name, aliases)),
            Variant: new ArtistNameVariant(name, artistCounts.GetValueOrDefault(name), albumArtistCounts.GetValueOrDefault(name))));

        // A group whose spellings appear on no track, such as a mapping left over after retagging,
        // is dropped.
        IEnumerable<ArtistNameSuggestion> suggestions = variants
            .GroupBy(x => x.MatchKey, x => x.Variant)
            .Where(group => group.Sum(item => item.TrackCount + item.AlbumArtistCount) > 0)
            .Select(group =>
            {
                // The focus matches an exact trimmed spelling only; if the group lacks it, the
                // usual ranking picks the name.
                ArtistNameVariant? focused = !string.IsNullOrWhiteSpace(focusArtist)
                    ? group.FirstOrDefault(item => item.Name == focusArtist.Trim())
                    : null;

                // Ranks by total uses, then by a capital first letter, then by shorter length,
                // then ordinally. For "the beatles" with 3 uses and "The Beatles" with 3, the
                // capital wins.
                ArtistNameVariant recommended = focused ?? group
                    .OrderByDescending(item => item.TrackCount + item.AlbumArtistCount)
                    .ThenByDescending(item => char.IsUpper(item.Name[0]))
                    .ThenBy(item => item.Name.Length)
                    .ThenBy(item => item.Name, StringComparer.Ordinal)
                    .First();

                return new ArtistNameSuggestion(
                    [.. group.OrderBy(item => item.Name, StringComparer.Ordinal)],
                    recommended.Name,
                    $"{group.Count()} spelling(s); \"{recommended.Name}\" is " +
                    (focused is null ? "on the most tracks." : "the artist you opened."));
            })
            // The focus artist's group comes first.
            .OrderByDescending(x => focusArtist is not null && x.Variants.Any(v => Key(v.Name) == Key(focusArtist)))
            .ThenBy(x => x.RecommendedName, StringComparer.Ordinal);

        return [.. suggestions];
    }

    /// <summary>MusicBrainz artists whose name matches, for the user's identify request.</summary>
    public async Task<IReadOnlyList<ArtistNameCandidate>> LookupCandidatesAsync(string name, CancellationToken ct = default)
    {
        // A blank name or no HTTP factory gives an empty list, not an error.
        if (string.IsNullOrWhiteSpace(name) || _httpClientFactory is null) return [];
        // The lookup stops at 30 seconds on the injected clock or when the caller cancels,
        // whichever comes first.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30), _clock);
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        using var http = _httpClientFactory.CreateClient("MusicBrainz");
        // Quotes the name as a phrase for the search query syntax, escaping backslashes and quotes
        // first. For example, Guns "N" Roses becomes "Guns \"N\" Roses", which is then
        // URL-escaped.
        var escaped = "\"" + name.Trim().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        // The relative URI depends on the base address set on the "MusicBrainz" named client. At
        // most 10 results are asked for.
        using var response = await http.GetAsync("artist/?query=" + Uri.EscapeDataString(escaped) + "&fmt=json&limit=10",
            HttpCompletionOption.ResponseHeadersRead, connection.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("MusicBrainz artist lookup is temporarily unavailable.");
        var document = await response.Content.ReadFromJsonAsync<ArtistResponse>(connection.Token).ConfigureAwait(false);
        // Entries with a non-GUID id or a blank name are skipped.
        return (document?.Artists ?? []).Where(x => Guid.TryParse(x.Id, out _) && !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => new ArtistNameCandidate(x.Id, x.Name, x.Disambiguation, x.Country)).ToArray();
    }

    /// <summary>Applied corrections, newest first, with their track changes.</summary>
    public async Task<IReadOnlyList<ArtistCorrectionSession>> GetHistoryAsync(CancellationToken ct = default)
    {
        EnsureLocal();
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Newest first means descending Id; each session's changes are loaded with it.
        return await db.ArtistCorrectionSessions.AsNoTracking().Include(s => s.Changes)
            .OrderByDescending(s => s.Id).ToListAsync(ct);
    }

    /// <summary>
    /// A null change id retries every change of the session, and false means a forward write, not
    /// an undo. No tracks are counted as updated.
    /// </summary>
    public async Task<ArtistCorrectionResult> RetryFileWritesAsync(int sessionId, CancellationToken ct = default)
    {
        EnsureLocal();
        var (written, failed) = await RestoreAsync(sessionId, null, false, ct);
        return new(sessionId, 0, written, failed, []);
    }

    public async Task<ArtistCorrectionResult> RetryFileWriteAsync(int changeId, CancellationToken ct = default)
    {
        EnsureLocal();
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // SingleAsync throws when no change has this id.
        var sessionId = await db.ArtistCorrectionChanges.Where(c => c.Id == changeId).Select(c => c.SessionId).SingleAsync(ct);
        var (written, failed) = await RestoreAsync(sessionId, changeId, false, ct);
        return new(sessionId, 0, written, failed, []);
    }

    public async Task<ArtistCorrectionMapping> SaveMappingAsync(string rawName, string canonicalName, CancellationToken ct = default)
    {
        EnsureLocal();
        if (string.IsNullOrWhiteSpace(rawName) || string.IsNullOrWhiteSpace(canonicalName))
            throw new ArgumentException("Enter both the spelling and the artist name.");
        var raw = rawName.Trim();
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            // Stored under the raw spelling's key, with the target trimmed and composed to NFC.
            // For example, "  Björk " gets the key "björk" and keeps "Björk" as its spelling.
            await SaveMappingsAsync(db, [new MappingSnapshot(Key(raw), raw, canonicalName.Trim().Normalize(NormalizationForm.FormC), UserProvenance)], ct);
            await db.SaveChangesAsync(ct);
            // The row is read back to return its database Id; the key is unique among the loaded
            // rows.
            var saved = (await LoadMappingsAsync(db, ct)).Single(m => m.RawValueNormalized == Key(raw));
            // Counts tracks whose Artist or AlbumArtist equals the trimmed spelling as written.
            var count = await db.Tracks.CountAsync(t => t.Artist == raw || t.AlbumArtist == raw, ct);
            NotifyChanged();
            return new(saved.Id, saved.RawValue, saved.CanonicalValue, count);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteMappingAsync(int mappingId, CancellationToken ct = default)
    {
        EnsureLocal();
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // ExecuteDeleteAsync runs at once without SaveChanges, and Changed fires only when a row
        // was removed.
        if (await db.TagNormalizationMappings.Where(m => m.Id == mappingId && m.TagType == ArtistTagType).ExecuteDeleteAsync(ct) > 0)
            NotifyChanged();
    }

    /// <summary>
    /// Covers every change of the session; undo chooses the direction of the writes.
    /// </summary>
    private Task<(int Applied, int Failed)> ProcessFileWritesAsync(int sessionId, bool undo, CancellationToken ct) =>
        RestoreAsync(sessionId, null, undo, ct);

    private void EnsureLocal()
    {
        // With no gate registered, the library counts as local.
        if (_mode?.IsRemote == true) throw new InvalidOperationException("Artist corrections need the local library.");
    }

    private void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Identity key: trim, NFKC compatibility folding, and invariant lowercase. For example,
    /// full-width "ＡＢＣ" becomes "abc".
    /// </summary>
    private static string Key(string? value) => (value ?? string.Empty).Trim().Normalize(NormalizationForm.FormKC).ToLowerInvariant();

    /// <summary>Letters and digits of the name without accents, "&amp;" read as "and": "Beyoncé &amp; Co." and "beyonce and co" match.</summary>
    private static string MatchKey(string name)
    {
        // FormKD splits accents off as non-spacing marks, and the filter drops those together with
        // spaces and punctuation. For example, "AC/DC" and "ac dc" both become "acdc".
        var text = Key(name).Replace("&", " and ").Normalize(NormalizationForm.FormKD);
        return string.Concat(text.Where(c => char.IsLetterOrDigit(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark));
    }

    /// <summary>
    /// Ordered by Id, so the same rows load in a stable order.
    /// </summary>
    private static Task<List<TagNormalizationMapping>> LoadMappingsAsync(PelvaZoDbContext db, CancellationToken ct) =>
        db.TagNormalizationMappings.Where(m => m.TagType == ArtistTagType).OrderBy(m => m.Id).ToListAsync(ct);

    /// <summary>Ordered by key, so two snapshots of the same rows compare equal element by element.</summary>
    private static MappingSnapshot[] Snapshot(IEnumerable<TagNormalizationMapping> mappings) =>
        [.. mappings.Select(m => new MappingSnapshot(m.RawValueNormalized, m.RawValue, m.CanonicalValue, m.Provenance))
            .OrderBy(m => m.Key, StringComparer.Ordinal)];

    /// <summary>
    /// ToDictionary throws if two mappings share a key, so keys must be unique.
    /// </summary>
    private static Dictionary<string, string> AliasMap(IEnumerable<MappingSnapshot> mappings) =>
        mappings.ToDictionary(m => m.Key, m => m.CanonicalName, StringComparer.Ordinal);

    /// <summary>Follows the mappings from a name to its final target; a cycle stops where it closes.</summary>
    private static string? ResolveName(string? name, IReadOnlyDictionary<string, string> aliases)
    {
        // Stops when a key repeats or has no mapping. With A→B and B→A, starting at A visits a,
        // then b, then a again, and returns A. A null name returns null.
        var current = name;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (seen.Add(Key(current)) && aliases.TryGetValue(Key(current), out var next)) current = next;
        return current;
    }

    /// <summary>The mappings after a correction: every variant, and the standard name itself, map to the standard name.</summary>
    private static MappingSnapshot[] PlanMappings(MappingSnapshot[] before, string[] variants, string canonical)
    {
        // Each variant and the standard name overwrite the row with their key. With variants "The
        // beatles" and standard "The Beatles", both share the key "the beatles", and the standard
        // name, appended last, wins.
        var after = before.ToDictionary(m => m.Key, StringComparer.Ordinal);
        foreach (var name in variants.Append(canonical))
            after[Key(name)] = new MappingSnapshot(Key(name), name, canonical, UserProvenance);
        return [.. after.Values.OrderBy(m => m.Key, StringComparer.Ordinal)];
    }

    /// <summary>Adds or updates the given mappings in the context; the caller saves.</summary>
    private static async Task SaveMappingsAsync(PelvaZoDbContext db, IEnumerable<MappingSnapshot> mappings, CancellationToken ct)
    {
        // Existing rows are looked up by normalized raw spelling; new keys become new rows.
        var rows = (await LoadMappingsAsync(db, ct)).ToDictionary(m => m.RawValueNormalized, StringComparer.Ordinal);
        // One timestamp for the whole batch.
        var now = DateTime.UtcNow;
        foreach (var mapping in mappings)
        {
            if (!rows.TryGetValue(mapping.Key, out var row))
            {
                row = new TagNormalizationMapping { TagType = ArtistTagType, RawValueNormalized = mapping.Key, CreatedAt = now };
                db.TagNormalizationMappings.Add(row);
            }
            else if (Snapshot([row])[0] == mapping)
            {
                // A row already equal to the snapshot is left alone, so its UpdatedAt does not
                // move.
                continue;
            }
            // Runs for both new and changed rows; the normalized target is derived with Key.
            row.RawValue = mapping.RawName;
            row.CanonicalValue = mapping.CanonicalName;
            row.CanonicalValueNormalized = Key(mapping.CanonicalName);
            row.Provenance = mapping.Provenance;
            row.UpdatedAt = now;
        }
    }

    /// <summary>
    /// Record equality compares key, spelling, target and provenance.
    /// </summary>
    private static bool Matches(MappingSnapshot mapping, IReadOnlyDictionary<string, MappingSnapshot> current) =>
        current.TryGetValue(mapping.Key, out var found) && found == mapping;

    /// <summary>
    /// Order matters, and the comparison is ordinal, so case differences count.
    /// </summary>
    private static bool Equal(IReadOnlyList<string> left, IReadOnlyList<string> right) => left.SequenceEqual(right, StringComparer.Ordinal);

    /// <summary>The file holds either the values before the correction or the corrected ones.</summary>
    private static bool ValuesMatch(IReadOnlyList<string> current, IReadOnlyList<string> original, IReadOnlyList<string> corrected) =>
        Equal(current, original) || Equal(current, corrected);
}
