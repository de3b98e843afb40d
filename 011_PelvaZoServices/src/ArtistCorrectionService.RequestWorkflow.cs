namespace PelvaZo.Services;

using System.Text;
using System.Text.Json;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;

/// <summary>
/// Implements grouped artist/album-artist correction workflows.
/// </summary>
public sealed partial class ArtistCorrectionService : IArtistCorrectionService
{
    private sealed record MappingSnapshot(
        int Id,
        string Kind,
        string RawName,
        string RawKey,
        string CanonicalName,
        string? IpiCode,
        string? ArtistType,
        string Source,
        string? MusicBrainzArtistId,
        string? MusicBrainzDisambiguation)
    {
        public string Key => RawKey;
    }

    private static string Key(string value) => (value.Trim().Normalize(NormalizationForm.FormKC).ToLowerInvariant());

    public async Task<ArtistCorrectionPreview> PreviewAsync(ArtistCorrectionRequest request, CancellationToken ct)
    {
        await using var db = await _dbResolver.AcquireScopeAsync(ConnectivityScope.ArtistLibrary);
        request.Validate();
        var cleanupAliases = new Dictionary<string, string>(StringComparer.Ordinal);
        if (request.Kind == ArtistCorrectionKind.Display && !request.ApplyToLibraryMetadata)
        {
            cleanupAliases = (await db.PresentationCleanupCorrections.AsNoTracking().ToListAsync(ct))
                .DistinctBy(item => Key(item.RawName)).ToDictionary(item => Key(item.RawName), item => item.CanonicalName, StringComparer.Ordinal);
        }
        var fields = request.Kind == ArtistCorrectionKind.Tag
            ? new[] { request.ArtistTagField!.Value }
            : new[] { TagFieldKind.Artist, TagFieldKind.AlbumArtist };

        var rawNames = request.RawNames.ToHashSet(StringComparer.Ordinal);
        var names = request.RawNames.Select(Key).ToHashSet(StringComparer.Ordinal);
        var tracks = await db.Tracks.AsNoTracking()
            .Select(t => new { t.Id, t.FilePath, t.Artist, t.AlbumArtist, t.Album })
            .ToListAsync(ct);

        var mappings = (await db.TagNormalizationMappings.AsNoTracking()
            .Where(m => m.TagFieldKind == TagFieldKind.Artist || m.TagFieldKind == TagFieldKind.AlbumArtist).ToListAsync(ct)).Select(ToSnapshot).ToList();
        var canonical = ResolveName(request.CanonicalName, mappings, request.Kind);
        var trackPreviews = tracks
            .Where(t => (t.Artist != null && names.Contains(Key(t.Artist))) || (t.AlbumArtist != null && names.Contains(Key(t.AlbumArtist))))
            .Select(t => new ArtistCorrectionTrackPreview(t.Id, t.FilePath, t.Artist, t.AlbumArtist,
            t.Artist is not null && names.Contains(Key(t.Artist)) ? canonical : t.Artist,
            t.AlbumArtist is not null && names.Contains(Key(t.AlbumArtist)) ? canonical : t.AlbumArtist, t.Album,
            t.Artist is not null && names.Contains(Key(t.Artist)), t.AlbumArtist is not null && names.Contains(Key(t.AlbumArtist)))).ToList();
        var currentMappings = await db.TagNormalizationMappings.AsNoTracking()
            .Where(m => m.TagFieldKind == TagFieldKind.Artist || m.TagFieldKind == TagFieldKind.AlbumArtist)
            .ToListAsync(ct);
        var affected = currentMappings.Select(ToSnapshot)
            .Where(m => rawNames.Contains(m.RawName) && fields.Any(f => f.ToString() == m.Kind)).Select(m => m.RawKey).ToHashSet(StringComparer.Ordinal);
        var dependencies = currentMappings.Select(ToSnapshot)
            .Where(m => affected.Contains(m.RawKey) || affected.Contains(Key(m.CanonicalName))).GroupBy(m => m.RawKey)
            .Select(g => new ArtistCorrectionDependency(g.First().RawName,
                g.Select(m => m.CanonicalName).Distinct(StringComparer.Ordinal).Count() > 1
                    ? g.Select(m => m.CanonicalName).Distinct(StringComparer.Ordinal).Order(StringComparer.CurrentCultureIgnoreCase).ToArray()
                    : [g.Select(m => m.CanonicalName).Distinct(StringComparer.Ordinal).Single()],
                g.Select(m => ResolveName(m.CanonicalName, cleanupAliases)).ToHashSet(StringComparer.Ordinal).Count > 1)).ToList();
        var canonicalKey = Key(ResolveName(request.CanonicalName, cleanupAliases));
        var fileFeatures = LibraryTagWriteEligibility.DescribeFileWrite(request.ApplyToLibraryMetadata, fields, 0, TagFieldNameFormat.ArtistAndAlbumArtist);
        return new ArtistCorrectionPreview(request.Kind, request.RawNames, request.CanonicalName, trackPreviews,
            currentMappings.Count(m => m.DecisionSource == TagNormalizationDecisionSource.User && request.RawNames.Contains(m.RawValue, StringComparer.Ordinal)),
            dependencies.Sum(d => d.Names.Length), dependencies, request.ApplyToLibraryMetadata, fileFeatures.TrackCount, fileFeatures.Affected)
        {
            FileWriteFormat = fileFeatures.Format,
            FileWriteStore = fileFeatures.Store,
            FileWriteUnsupportedCount = fileFeatures.Unsupported,
            FileWriteUnavailableCount = fileFeatures.Unavailable,
            FileWriteRelationship = request.ApplyToLibraryMetadata ? "Separate from mapping approval" : "",
            PresentationCleanupUsableDependencyCount = cleanupAliases.Count(alias =>
                Key(alias.Value) == canonicalKey && request.RawNames.Any(n => Key(n) == alias.Key)),
            PresentationCleanupAffectedHistoryCount = cleanupAliases.Count(alias =>
                (Key(alias.Key) != canonicalKey && dependencies.Any(d => Key(d.RawArtistName) == Key(alias.Key))) ||
                (alias.Value is not null && Key(alias.Value) != canonicalKey && Key(ResolveName(alias.Value, cleanupAliases)) == canonicalKey && !request.RawNames.Any(n => Key(n) == alias.Key)))
        };
    }

    /// <summary>Queries MusicBrainz only from the user's identify request, outside the local library transaction.</summary>
    public async Task<IReadOnlyList<ArtistNameCandidate>> GetMusicBrainzArtistCandidatesAsync(string name, ConnectivityOperationScope? operation, CancellationToken token)
    {
        operation?.ThrowIfUnavailable();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30), _clock);
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
        using var http = _httpClientFactory.CreateClient("MusicBrainz");
        var escaped = "\"" + name.Trim().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        using var response = await http.GetAsync("artist/?query=" + Uri.EscapeDataString(escaped) + "&fmt=json&limit=10",
            HttpCompletionOption.ResponseHeadersRead, connection.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("MusicBrainz artist lookup is temporarily unavailable.");
        await response.Content.LoadIntoBufferAsync(1_048_576L, connection.Token).ConfigureAwait(false);
        var document = await response.Content.ReadFromJsonAsync<ArtistResponse>(connection.Token).ConfigureAwait(false);
        operation?.ThrowIfUnavailable();
        return (document?.Artists ?? []).Where(x => Guid.TryParse(x.Id, out _) && !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => new ArtistNameCandidate(x.Id, x.Name, x.Disambiguation, x.Country)).ToArray();
    }

    /// <summary>
    /// Applies this one confirmation to the exact canonical spellings and loaded identifier/type facts.
    /// Concurrent identifier IDs never block a user-confirmed canonical spelling.
    /// </summary>
    public async Task<int> ApplyApprovedArtistIdentifiersAsync(
        IReadOnlyList<ArtistIdentifierApproval> approvals,
        bool writeToFile,
        CancellationToken ct)
    {
        await using var db = await _dbResolver.AcquireScopeAsync(ConnectivityScope.ArtistLibrary);
        // Validate the whole batch including every duplicate before beginning a transaction; rejected
        // input must not leave a short-lived transaction that could write unrelated interactions.
        // Keep a deterministic first-seen order so a conflicting batch always reports the same
        // user-visible canonical identity, even though several raw spellings may resolve through
        // aliases to that one target.
        var decisions = new Dictionary<string, (string Raw, string Canonical, string Ipi, string Type, string Source, string ArtistId, string? Disambiguation)>(StringComparer.Ordinal);
        foreach (var approval in approvals)
        {
            if (string.IsNullOrWhiteSpace(approval.RawName) || string.IsNullOrWhiteSpace(approval.CanonicalName) || string.IsNullOrWhiteSpace(approval.MusicBrainzArtistId)) continue;
            var artistId = approval.MusicBrainzArtistId!.Trim();
            string? identity = null;
            if (!string.IsNullOrWhiteSpace(approval.IpiCode)) identity = "IpiCode:" + approval.IpiCode.Trim();
            DisplayCacheOnlyApprovalPolicy.ValidateArtistApproval(identity, artistId, approval.ArtistType);
            var ipi = approval.IpiCode?.Trim();
            var type = approval.ArtistType?.Trim();
            var source = string.IsNullOrWhiteSpace(approval.Source) ? ArtistIdentifierApprovalPolicy.MusicBrainzSource : approval.Source.Trim();
            var decision = (approval.RawName.Trim(), approval.CanonicalName.Trim(), ipi ?? string.Empty, type ?? string.Empty, source, artistId, approval.MusicBrainzDisambiguation?.Trim());
            if (decisions.TryAdd(Key(decision.Item1), decision))
            {
                continue;
            }
            if (!decisions[Key(decision.Item1)].Equals(decision))
            {
                throw new ArgumentException("The ordered artist-name batch contains conflicting approved IDs for one artist.");
            }
        }
        var canonicalGroups = decisions.GroupBy(item => Key(item.Value.Canonical)).ToArray();
        if (canonicalGroups.Any(g => g.Select(x => x.Value.Canonical).Distinct(StringComparer.Ordinal).Count() > 1 ||
            g.Select(x => new { x.Value.Ipi, x.Value.Type, x.Value.ArtistId }).Distinct().Count() > 1))
        {
            throw new ArgumentException("The ordered artist-name batch contains conflicting approved IDs for one artist.");
        }
        if (decisions.Count == 0) return 0;
        if (ApprovalShouldWriteFile(writeToFile))
        {
            throw new InvalidOperationException("Artist identifier-only approvals never receive file-write authority.");
        }
        if (_transactions is null)
        {
            throw new InvalidOperationException("An artist identifier approval requires an etched transaction manager.");
        }
        await using var scope = await _transactions.BeginArtistCorrectionAsync(ct).ConfigureAwait(false);
        await using var transaction = await _transactions.BeginForScopeAsync(scope, ct).ConfigureAwait(false);
        try
        {
            await _librarySyncLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var now = _clock.UtcNow;
                var existing = await db.TagNormalizationMappings
                    .Where(m => m.TagFieldKind == TagFieldKind.Artist || m.TagFieldKind == TagFieldKind.AlbumArtist).ToListAsync(ct);
                var snapshots = existing.Select(ToSnapshot).ToList();
                var saved = 0;
                var ignoredConflict = false;
                foreach (var entry in decisions.Values)
                {
                    var canonical = snapshots.FirstOrDefault(m => m.RawKey == Key(entry.Canonical)) ?? new MappingSnapshot(0,
                        "Artist", entry.Canonical, Key(entry.Canonical), entry.Canonical,
                        string.IsNullOrEmpty(entry.Ipi) ? null : entry.Ipi, string.IsNullOrEmpty(entry.Type) ? null : entry.Type,
                        entry.Source, entry.ArtistId, entry.Disambiguation);
                    canonical = canonical with { CanonicalName = entry.Canonical, IpiCode = string.IsNullOrEmpty(entry.Ipi) ? null : entry.Ipi,
                        ArtistType = string.IsNullOrEmpty(entry.Type) ? null : entry.Type };
                    var raw = snapshots.FirstOrDefault(m => m.RawKey == Key(entry.Raw)) ?? new MappingSnapshot(0, "Artist",
                        entry.Raw, Key(entry.Raw), canonical.CanonicalName, canonical.IpiCode, canonical.ArtistType,
                        entry.Source, entry.ArtistId, entry.Disambiguation);
                    // A missing IPI/type on one spelling should not erase facts already known
                    // for the same canonical artist (aliases or existing identified tracks).
                    raw = raw with { CanonicalName = entry.Canonical,
                        IpiCode = string.IsNullOrEmpty(entry.Ipi) ? raw.IpiCode ?? canonical.IpiCode : entry.Ipi,
                        ArtistType = string.IsNullOrEmpty(entry.Type) ? raw.ArtistType ?? canonical.ArtistType : entry.Type };
                    var canonicalArtistChanged = ArtistIdentifierApprovalPolicy.ContainsStrongIdentifier(canonical) &&
                        !ArtistIdentifierApprovalPolicy.RepresentsSameArtist(canonical, entry.Canonical, entry.Ipi, entry.Type, entry.Source, entry.ArtistId);
                    if (canonicalArtistChanged)
                    {
                        ignoredConflict = true;
                        continue;
                    }
                    bool Changed(MappingSnapshot item, MappingSnapshot desired) =>
                        !string.Equals(item.CanonicalName, desired.CanonicalName, StringComparison.Ordinal) ||
                        !string.Equals(item.IpiCode, desired.IpiCode, StringComparison.Ordinal) ||
                        !string.Equals(item.ArtistType, desired.ArtistType, StringComparison.Ordinal) ||
                        !string.Equals(item.Source, desired.Source, StringComparison.Ordinal) ||
                        !string.Equals(item.MusicBrainzArtistId, desired.MusicBrainzArtistId, StringComparison.Ordinal) ||
                        !string.Equals(item.MusicBrainzDisambiguation, desired.MusicBrainzDisambiguation, StringComparison.Ordinal);
                    foreach (var desired in new[] { canonical, raw })
                    {
                        var item = snapshots.FirstOrDefault(x => x.RawKey == desired.RawKey);
                        if (item is null || Changed(item, desired))
                        {
                            var row = existing.FirstOrDefault(x => x.RawValueNormalized == desired.RawKey);
                            if (row is null)
                            {
                                row = new TagNormalizationMapping { RawValue = desired.RawName, RawValueNormalized = desired.RawKey,
                                    TagFieldKind = Enum.Parse<TagFieldKind>(desired.Kind) };
                                existing.Add(row);
                            }
                            await UpdateArtistCorrectionMappingAsync(db, row, desired.CanonicalName, desired.Source, now,
                                desired.IpiCode, desired.ArtistType, entry.ArtistId,
                                desired.RawKey == Key(entry.Raw) ? entry.Disambiguation : null);
                            saved++;
                        }
                    }
                }
                var before = await db.TagNormalizationMappings
                    .Where(m => m.TagFieldKind == TagFieldKind.Artist || m.TagFieldKind == TagFieldKind.AlbumArtist)
                    .AsNoTracking()
                    .ToDictionaryAsync(m => m.RawValueNormalized, m => new MappingSnapshot(m.Id, m.RawValue.Contains(':') ? "Album artist" : "Artist", m.RawValue, m.RawValueNormalized, m.CanonicalValue, m.ArtistIpiCode, m.ArtistType, m.DecisionSource.ToString(), m.MusicBrainzArtistId, m.MusicBrainzDisambiguation), ct);
                await db.SaveChangesAsync(ct);
                if (ArtistCorrectionPersistencePolicy.ShouldCommit(saved))
                {
                    var rawNames = decisions.Values.Select(d => d.Raw).ToArray();
                    var canonicalName = decisions.Values.First().Canonical;
                    var afterRows = await db.TagNormalizationMappings
                        .Where(m => m.TagFieldKind == TagFieldKind.Artist || m.TagFieldKind == TagFieldKind.AlbumArtist)
                        .AsNoTracking().ToListAsync(ct);
                    var after = afterRows.Select(ToSnapshot)
                        .Where(m => decisions.Values.Any(d => Key(m.RawName) == Key(d.Canonical) || Key(m.RawName) == Key(d.Raw) ||
                                    Key(m.CanonicalName) == Key(d.Canonical))).ToList();
                    var summary = $"{(ignoredConflict ? "Ignored a conflicting artist ID change for an identified artist" : "Approved MusicBrainz IDs")}: {saved} spelling mapping" + (saved == 1 ? "" : "s") + "; artist only, no metadata file write.";
                    var id = await RecordAuditAsync(db, new ArtistCorrectionRequest(ArtistCorrectionKind.Display,
                        []), new ArtistCorrectionPreview(ArtistCorrectionKind.Display, rawNames, canonicalName,
                        [], afterRows.Count(m => m.DecisionSource == TagNormalizationDecisionSource.User &&
                            rawNames.Contains(m.RawValue, StringComparer.Ordinal)), 0), [], summary, scope?.OwnershipId, scope?.ChangeSetId, ct);
                    await db.ArtistCorrectionSessions.Where(s => s.Id == id).ExecuteUpdateAsync(action =>
                        action.SetProperty(s => s.AppliedAtUtc, _clock.UtcNow), ct);
                    var changes = after.Where(v => !before.TryGetValue(v.Key, out var prior) || prior with { Kind = v.Kind } != v).Select(v => new {
                        value = v, beforeCanonical = before.GetValueOrDefault(v.Key)?.CanonicalName,
                        beforeIpi = before.GetValueOrDefault(v.Key)?.IpiCode, beforeType = before.GetValueOrDefault(v.Key)?.ArtistType,
                        beforeSource = before.GetValueOrDefault(v.Key)?.Source, beforeMbid = before.GetValueOrDefault(v.Key)?.MusicBrainzArtistId,
                        beforeDisambiguation = before.GetValueOrDefault(v.Key)?.MusicBrainzDisambiguation }).ToArray();
                    var changeRows = new List<ArtistCorrectionChange>(changes.Length);
                    foreach (var change in changes)
                    {
                        changeRows.Add(new ArtistCorrectionChange
                        {
                            CorrectionId = id,
                            ArtistCorrectionMappingId = change.value.Id,
                            MappingKind = change.value.RawName.Contains('(') ? "Album artist" : "Artist",
                            RawName = change.value.RawName,
                            BeforeCanonicalName = change.beforeCanonical,
                            AfterCanonicalName = change.value.CanonicalName,
                            BeforeIpiCode = change.beforeIpi?.Trim(),
                            BeforeArtistType = change.beforeType?.Trim(),
                            BeforeMusicBrainzSource = change.beforeSource?.Trim(),
                            BeforeMusicBrainzArtistId = change.beforeMbid?.Trim(),
                            BeforeMusicBrainzDisambiguation = change.beforeDisambiguation?.Trim(),
                            AfterIpiCode = change.value.IpiCode?.Trim(),
                            AfterArtistType = change.value.ArtistType?.Trim(),
                            AfterMusicBrainzSource = change.value.Source.Trim(),
                            AfterMusicBrainzArtistId = change.value.MusicBrainzArtistId?.Trim(),
                            AfterMusicBrainzDisambiguation = change.value.MusicBrainzDisambiguation?.Trim()
                        });
                    }
                    var changedHistory = new ArtistCorrectionChange
                    {
                        Kind = ArtistCorrectionKind.Display.ToString(), MappingKind = "History", ChangedCount = changes.Length,
                        CorrectionId = id, RawName = $"{changes.Length} spelling mapping" + (changes.Length == 1 ? "" : "s")
                    };
                    changeRows.Add(changedHistory);
                    db.ArtistCorrectionChanges.AddRange(changeRows);
                    await db.SaveChangesAsync(ct);
                }
                if (scope is not null) { await _transactions.PrepareAsync(scope, ct).ConfigureAwait(false); }
                await transaction.CommitAsync(ct);
                if (scope is not null) { await _transactions.CompleteCommittedAsync(scope, CancellationToken.None).ConfigureAwait(false); }
                return saved;
            }
            finally { _librarySyncLock.Release(); }
        }
        catch { await transaction.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Applies library approval and reviewed-item state as one coordinated transaction. Any failure
    /// rolls back all library and local-state changes.
    /// </summary>
    public async Task<int> ApplyAsync(ArtistCorrectionRequest request, bool writeToFile, CancellationToken ct)
    {
        await using var db = await _dbResolver.AcquireScopeAsync(ConnectivityScope.ArtistLibraryWrite);
        request.Validate();
        var fields = request.Kind == ArtistCorrectionKind.Tag
            ? new[] { request.ArtistTagField!.Value }
            : new[] { TagFieldKind.Artist, TagFieldKind.AlbumArtist };
        if (_transactions is null) { throw new InvalidOperationException("An artist correction requires an etched transaction manager."); }
        await using var scope = await _transactions.BeginArtistCorrectionAsync(ct).ConfigureAwait(false);
        await using var transaction = await _transactions.BeginForScopeAsync(scope, ct).ConfigureAwait(false);
        try
        {
            await _librarySyncLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var existing = await db.TagNormalizationMappings.Where(m => request.Kind == ArtistCorrectionKind.Display
                        ? (m.TagFieldKind == TagFieldKind.Artist || m.TagFieldKind == TagFieldKind.AlbumArtist)
                        : m.TagFieldKind == request.ArtistTagField).ToListAsync(ct);
                var snapshots = existing.Select(ToSnapshot).ToList();
                var canonical = ResolveName(request.CanonicalName, snapshots, request.Kind);
                var now = _clock.UtcNow;
                var saved = 0;
                var selected = request.RawNames.Select(name => new { Originals = existing.Where(m => m.RawValue == name).ToList(), Snapshot = snapshots.FirstOrDefault(m => m.RawName == name) })
                    .Where(item => item.Originals.Count > 0 || item.Snapshot is not null).ToArray();
                var foreignDependents = snapshots.Where(m => selected.Any(n => n.Snapshot?.RawKey == m.RawKey) && fields.Any(f => f.ToString() == m.Kind))
                    .Select(m => m.CanonicalName).Distinct(StringComparer.Ordinal).ToList();
                if (foreignDependents.Any(name => Key(name) != Key(canonical)) &&
                    !request.ConfirmFullSplit)
                {
                    throw new ArgumentException("At least one selected spelling has dependent aliases. Select all canonical spellings together or explicitly split all dependents.");
                }
                // A split intentionally removes stale dependency rows once every dependent has
                // its own chosen canonical target. A foreign target alone is *not* such a split:
                // if even one dependent targeting a different canonical remains, this preview
                // would leave that edge behind while rewriting display names. Force the operation
                // back through preview in that state, whether or not confirmation was accidentally
                // sent in a direct service call.
                var remainingForeignDependents = snapshots
                    .Where(m => fields.Any(f => f.ToString() == m.Kind) &&
                        !selected.Any(item => item.Snapshot?.RawKey == m.RawKey) &&
                        Key(m.CanonicalName) != Key(canonical) &&
                        foreignDependents.Any(name => Key(name) == Key(m.CanonicalName)))
                    .Select(m => m.CanonicalName)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                if (remainingForeignDependents.Length > 0)
                {
                    throw new ArgumentException(
                        $"This split would leave alias(es) targeting '{remainingForeignDependents[0]}'. " +
                        "Split every dependent to its selected canonical first.");
                }
                var before = await db.TagNormalizationMappings.Where(m => request.Kind == ArtistCorrectionKind.Display
                        ? (m.TagFieldKind == TagFieldKind.Artist || m.TagFieldKind == TagFieldKind.AlbumArtist)
                        : m.TagFieldKind == request.ArtistTagField).AsNoTracking()
                    .ToDictionaryAsync(m => m.RawValueNormalized, m => new MappingSnapshot(m.Id, m.RawValue.Contains(':') ? "Album artist" : "Artist", m.RawValue, m.RawValueNormalized, m.CanonicalValue, m.ArtistIpiCode, m.ArtistType, m.DecisionSource.ToString(), m.MusicBrainzArtistId, m.MusicBrainzDisambiguation), ct);
                bool Changed(MappingSnapshot item, string desiredCanonical) => !string.Equals(item.CanonicalName, desiredCanonical, StringComparison.Ordinal);
                // Match pending/transaction guidance: the selected canonical spelling and
                // every selected non-canonical spelling are known, user-approved links.
                // This keeps the latter visible in history immediately, even when the
                // selected target still depends on a third spelling.
                var selectedMappingsToUpdate = selected
                    .Where(item => request.Kind == ArtistCorrectionKind.Display ||
                        Key(item.Snapshot?.RawName ?? item.Originals.FirstOrDefault()?.RawValue ?? string.Empty) == Key(request.CanonicalName))
                    .ToArray();
                var selectedMappingsCreated = selectedMappingsToUpdate.Sum(item => item.Originals.Count == 0 ? 1 : 0);
                var dependentActions = snapshots.Where(m => fields.Any(f => f.ToString() == m.Kind) && Key(m.CanonicalName) != Key(canonical))
                    .Select(m => new
                    {
                        Dependents = snapshots
                            .Where(x => Key(x.RawName) != Key(canonical) && Key(x.CanonicalName) == Key(m.CanonicalName))
                            .Select(x => x.RawName).ToArray(),
                        Snapshot = new MappingSnapshot(m.Id, m.Kind, m.RawName, m.RawKey, canonical,
                            m.IpiCode, m.ArtistType, TagNormalizationDecisionSource.User.ToString(),
                            m.MusicBrainzArtistId, m.MusicBrainzDisambiguation)
                    })
                    .Where(x => x.Dependents.Length > 0 && !selected.Any(n => n.Snapshot?.RawKey == x.Snapshot.RawKey)).ToArray();
                var splitMappingsToUpdate = dependentActions.Where(x => existing.Any(r => r.RawValueNormalized == x.Snapshot.RawKey)).ToArray();
                var splitDependentCount = dependentActions.Sum(x => x.Dependents.Length);
                // Keep local split latitude: break only the chosen dependent alias, leaving every other artist
                // Artist and album-artist contexts on the old canonical. Do not create a transitive dependency by
                // pre-writing chosen canonical spellings.
                // Cache and existing library files are updated atomically: a cache failure must not leave the
                // user able to retry against metadata that was already and invisibly changed.
                var fileChanged = 0;
                if (request.ApplyToLibraryMetadata)
                {
                    var selectedTrackIds = selected.SelectMany(item => item.Originals).Select(m => m.TrackId).ToHashSet();
                    var loaded = await db.Tracks.Where(t => selectedTrackIds.Contains(t.Id)).ToListAsync(ct);
                    var originalFields = loaded.ToDictionary(t => t.Id, t => (t.Artist, t.AlbumArtist));
                    foreach (var alias in selected.Where(item => item.Snapshot is not null).ToArray())
                    {
                        if (alias.Snapshot is not null && Key(alias.Snapshot.RawName) != Key(request.CanonicalName))
                        {
                            await UpdateArtistCorrectionMappingAsync(db, alias.Originals.FirstOrDefault(), alias.Snapshot.RawName,
                                TagNormalizationDecisionSource.User.ToString(), now);
                            saved++;
                        }
                    }
                    foreach (var track in loaded)
                    {
                        foreach (var field in fields)
                        {
                            var current = field == TagFieldKind.Artist ? track.Artist : track.AlbumArtist;
                            if (current != null && selected.Any(s => s.Snapshot?.RawName == current))
                            { if (field == TagFieldKind.Artist) track.Artist = canonical; else track.AlbumArtist = canonical; }
                        }
                        if (track.Artist == originalFields[track.Id].Artist && track.AlbumArtist == originalFields[track.Id].AlbumArtist) continue;
                        var path = _resolver.GetLocalPath(track);
                        if (!File.Exists(path)) continue;
                        var ipiSelected = fields.Contains(TagFieldKind.ArtistIpiCode);
                        var typeSelected = fields.Contains(TagFieldKind.ArtistType);
                        var mapSelection = ResolveTargetedMapSelection(selected.Select(s => s.Snapshot?.Kind ?? s.Originals.FirstOrDefault()?.TagFieldKind.ToString() ?? TagFieldKind.Artist.ToString()).ToArray(), now);
                        if ((ipiSelected && string.IsNullOrWhiteSpace(LibraryEnrichmentService.RuntimeTagAccess.NormalizeArtistIpi(mapSelection.IpiCandidates.FirstOrDefault() ?? string.Empty))) ||
                            (typeSelected && string.IsNullOrWhiteSpace(LibraryEnrichmentService.RuntimeTagAccess.NormalizeArtistRelationshipType(mapSelection.TypeCandidates.FirstOrDefault() ?? string.Empty))))
                        {
                            throw new InvalidOperationException("Artist IPI/type write requires a resolved valid value. Enter both in the prefilled review boxes and retry.");
                        }
                        // All persist/undo mappings survive the managed-file step, so a write
                        // rejection cannot leave a half-complete library and can retry idempotently.
                        if (fields.Contains(TagFieldKind.Artist))
                        {
                            track.Artist = mapSelection.IpiCandidates.Length == 1 ? track.Artist : mapSelection.Canonical;
                        }
                        if (fields.Contains(TagFieldKind.AlbumArtist))
                        {
                            track.AlbumArtist = mapSelection.IpiCandidates.Length == 1 ? track.AlbumArtist : mapSelection.Canonical;
                        }
                        if (fields.Contains(TagFieldKind.Artist) && mapSelection.HasEtch)
                        {
                            await UpdateArtistCorrectionMappingAsync(db, null, track.Artist!, TagNormalizationDecisionSource.System.ToString(), now);
                        }
                        if (fields.Contains(TagFieldKind.AlbumArtist) && mapSelection.HasEtch)
                        {
                            await UpdateArtistCorrectionMappingAsync(db, null, track.AlbumArtist!, TagNormalizationDecisionSource.System.ToString(), now);
                        }
                        var writeError = ArtistCorrectionTagWritePolicy.Write(path, track.Artist, track.AlbumArtist, _log,
                            ArtistIdentityWritePolicy.ShouldWriteStrongIdentifiers(request, ipiSelected, typeSelected, track, request.CanonicalName),
                            mapSelection);
                        if (writeError is not null)
                        {
                            foreach (var entry in originalFields) { var original = loaded.First(t => t.Id == entry.Key); original.Artist = entry.Value.Artist; original.AlbumArtist = entry.Value.AlbumArtist; }
                            throw new InvalidOperationException(writeError);
                        }
                        fileChanged++;
                    }
                }
                await UpdateArtistDependentMappingsAsync(db, splitMappingsToUpdate.Select(x => (x.Snapshot, x.Dependents)).ToArray(), sourceText: TagNormalizationDecisionSource.User.ToString(), updatedAtUtc: now, persist: true);
                await UpsertArtistCorrectionMappingsAsync(db, selectedMappingsToUpdate.Select(item => (item.Snapshot!, canonical)).ToArray(), sourceText: TagNormalizationDecisionSource.User.ToString(), updatedAtUtc: now, persist: true);
                selected = request.RawNames.Select(name => new { Originals = existing.Where(m => m.RawValue == name).ToList(), Snapshot = snapshots.FirstOrDefault(m => m.RawName == name) })
                    .Where(item => item.Originals.Count > 0 || item.Snapshot is not null).ToArray();
                foreach (var item in selected)
                {
                    if (item.Snapshot is null) throw new InvalidOperationException("Selected mapping disappeared before save.");
                    if (request.Kind == ArtistCorrectionKind.Display && Key(item.Snapshot.RawName) != Key(request.CanonicalName))
                    {
                        await UpdateArtistCorrectionMappingAsync(db, item.Originals.FirstOrDefault(), item.Snapshot.RawName,
                            TagNormalizationDecisionSource.User.ToString(), now);
                        saved++;
                    }
                    if (!item.Originals.Any(m => Changed(item.Snapshot, canonical))) continue;
                    foreach (var m in item.Originals) { m.CanonicalValue = canonical; m.UpdatedAtUtc = now; }
                    saved += item.Originals.Count;
                }
                if (request.Kind == ArtistCorrectionKind.Display && remainingForeignDependents.Length == 0)
                {
                    var cleanup = await db.PresentationCleanupCorrections.FirstOrDefaultAsync(c => request.RawNames.Contains(c.RawName), ct);
                    if (!request.ApplyToLibraryMetadata)
                    {
                        if (cleanup is null) db.PresentationCleanupCorrections.Add(new PresentationCleanupCorrection { RawName = request.RawNames[0], CanonicalName = canonical, UpdatedAtUtc = now });
                        else { cleanup.CanonicalName = canonical; cleanup.UpdatedAtUtc = now; }
                    }
                    else if (cleanup is not null) db.PresentationCleanupCorrections.Remove(cleanup);
                }
                await db.SaveChangesAsync(ct);
                var after = await db.TagNormalizationMappings.Where(m => request.Kind == ArtistCorrectionKind.Display
                        ? (m.TagFieldKind == TagFieldKind.Artist || m.TagFieldKind == TagFieldKind.AlbumArtist)
                        : m.TagFieldKind == request.ArtistTagField).AsNoTracking()
                    .ToDictionaryAsync(m => m.RawValueNormalized, m => new MappingSnapshot(m.Id, m.RawValue.Contains(':') ? "Album artist" : "Artist", m.RawValue, m.RawValueNormalized, m.CanonicalValue, m.ArtistIpiCode, m.ArtistType, m.DecisionSource.ToString(), m.MusicBrainzArtistId, m.MusicBrainzDisambiguation), ct);
                if (ArtistCorrectionPersistencePolicy.ShouldCommit(saved, fileChanged))
                {
                    var changedMappings = after.Values.Where(v => !before.TryGetValue(v.Key, out var prior) || prior != v).ToArray();
                    var summary = $"{saved} applied mapping row" + (saved == 1 ? "" : "s") + "; " + fileChanged + " managed file write" + (fileChanged == 1 ? "" : "s") + " succeeded.";
                    var id = await RecordAuditAsync(db, request, new ArtistCorrectionPreview(request.Kind, request.RawNames,
                        request.CanonicalName, [], existing.Count, 0), [], summary, scope?.OwnershipId, scope?.ChangeSetId, ct);
                    await db.ArtistCorrectionSessions.Where(s => s.Id == id).ExecuteUpdateAsync(action =>
                        action.SetProperty(s => s.AppliedAtUtc, _clock.UtcNow), ct);
                    var changes = changedMappings.Select(v => new {
                        value = v, previous = existing.Any(m => m.RawValueNormalized == v.Key)
                            ? selected.FirstOrDefault(s => s.Originals.Any(m => m.RawValueNormalized == v.Key))?.Snapshot?.CanonicalName ?? v.CanonicalName : v.CanonicalName }).ToArray();
                    db.ArtistCorrectionChanges.AddRange(changes.Select(c => new ArtistCorrectionChange
                    {
                        CorrectionId = id,
                        ArtistCorrectionMappingId = c.value.Id,
                        MappingKind = c.value.RawName.Contains('(') || c.value.Kind == TagFieldKind.AlbumArtist.ToString() ? "Album artist" : "Artist",
                        RawName = c.value.RawName, BeforeCanonicalName = c.previous, AfterCanonicalName = c.value.CanonicalName,
                        BeforeIpiCode = before.GetValueOrDefault(c.value.Key)?.IpiCode,
                        BeforeArtistType = before.GetValueOrDefault(c.value.Key)?.ArtistType,
                        BeforeMusicBrainzSource = before.GetValueOrDefault(c.value.Key)?.Source,
                        BeforeMusicBrainzArtistId = before.GetValueOrDefault(c.value.Key)?.MusicBrainzArtistId,
                        BeforeMusicBrainzDisambiguation = before.GetValueOrDefault(c.value.Key)?.MusicBrainzDisambiguation,
                        AfterIpiCode = c.value.IpiCode,
                        AfterArtistType = c.value.ArtistType,
                        AfterMusicBrainzSource = c.value.Source,
                        AfterMusicBrainzArtistId = c.value.MusicBrainzArtistId,
                        AfterMusicBrainzDisambiguation = c.value.MusicBrainzDisambiguation
                    }));
                    var selectedChange = new ArtistCorrectionChange {
                        Kind = request.Kind.ToString(), MappingKind = "Request", CorrectionId = id,
                        RawName = string.Join(" ; ", request.RawNames), AfterCanonicalName = canonical, CorrectedCount = fileChanged,
                        MappingSavedCount = existing.Count, FileWriteFormat = request.ApplyToLibraryMetadata ? nameof(TagFieldNameFormat.ArtistAndAlbumArtist) : string.Empty,
                        FileWriteStore = request.ApplyToLibraryMetadata ? "Artist scope" : string.Empty
                    };
                    // Meaningful field-only undo controls the button, not an empty metadata export
                    // result. Keep every metadata/cleanup/mapping earlier branch unchanged.
                    if (request.ApplyToLibraryMetadata)
                    {
                        selectedChange.SetFileWriteResult(Export.ExportOutcome.FromChangedCounts(0, fileChanged));
                    }
                    changedMappings.Where(v => existing.Any(m => m.RawValueNormalized == v.Key)).ToList().ForEach(v => selectedChange.SelectedCount++);
                    db.ArtistCorrectionChanges.Add(selectedChange);
                    await db.SaveChangesAsync(ct);
                }
                if (scope is not null) { await _transactions.PrepareAsync(scope, ct).ConfigureAwait(false); }
                await transaction.CommitAsync(ct);
                if (scope is not null) { await _transactions.CompleteCommittedAsync(scope, CancellationToken.None).ConfigureAwait(false); }
                return fileChanged == 0 ? saved : fileChanged;
            }
            finally { _librarySyncLock.Release(); }
        }
        catch { await transaction.RollbackAsync(ct); throw; }
    }

    private async Task<long> RecordAuditAsync(PelvaZoDbContext db, ArtistCorrectionRequest request, ArtistCorrectionPreview preview,
        IReadOnlyList<(string, Stream, string?, string?)> files, string summary, long? ownershipId, string? changeSetId, CancellationToken ct)
    {
        await EnsureMigratedAsync(ct);
        var session = new ArtistCorrectionSession
        {
            Kind = request.Kind.ToString(), ArtistTagField = request.ArtistTagField?.ToString(),
            RawNamesJson = JsonSerializer.Serialize(request.RawNames), CanonicalNamesJson = JsonSerializer.Serialize(new[] { request.CanonicalName }),
            Summary = summary
        };
        if (preview.FileWriteRequested)
        {
            session.MacroFileNameFormat = preview.FileWriteFormat is nameof(TagFieldNameFormat.Album) or nameof(TagFieldNameFormat.ArtistAndAlbumArtist) ? preview.FileWriteFormat : string.Empty;
            session.MacroFileNameStore = preview.FileWriteStore is "Album scope" or "Artist scope" ? preview.FileWriteStore : string.Empty;
            session.MacroFileNameAffectedCount = preview.FileWriteAffectedCount;
            session.MacroFileNameUnsupportedAssetCount = preview.FileWriteUnsupportedCount;
            // No byte is intended to be copied yet. Keep the export contract honest and auditable.
            session.MacroFileNameUnavailableAssetCount = preview.FileWriteAffectedCount;
        }
        session.ExportOwnershipId = ownershipId; session.ExportChangeSetId = changeSetId; session.ExportAdoptedContext = ownershipId is not null;
        session.Entries.AddRange(preview.Tracks.Select(t => new ArtistCorrectionEntry { TrackId = t.TrackId, ArtistBefore = t.CurrentArtist, AlbumArtistBefore = t.CurrentAlbumArtist }));
        if (!request.ApplyToLibraryMetadata)
        {
            var canonicalKey = Key(request.CanonicalName);
            var cleanup = await db.PresentationCleanupCorrections.AsNoTracking().ToListAsync(ct);
            var cleanupAliases = cleanup.DistinctBy(item => Key(item.RawName)).ToDictionary(item => Key(item.RawName), item => item.CanonicalName, StringComparer.Ordinal);
            var before = cleanup.Where(c => request.RawNames.Contains(c.RawName, StringComparer.Ordinal)).ToArray();
            var after = before.Concat(cleanup.Where(c =>
            {
                var resolvesToCanonical = c.CanonicalName is not null && ResolveName(c.CanonicalName,
                    request.RawNames.Where(n => Key(n) == canonicalKey).Select(n => new MappingSnapshot(0, request.Kind.ToString(), n, Key(n), request.CanonicalName, null, null, TagNormalizationDecisionSource.User.ToString(), null, null)), request.Kind) == request.CanonicalName;
                return !request.RawNames.Contains(c.RawName, StringComparer.Ordinal) && (Key(c.RawName) == canonicalKey || resolvesToCanonical || (c.CanonicalName is not null && Key(ResolveName(c.CanonicalName, cleanupAliases)) == canonicalKey));
            })).DistinctBy(c => c.Id).ToArray();
            var changedCount = before.Concat(after).DistinctBy(c => c.Id).Count(c => !before.Contains(c) || before.Single(b => b.RawName == c.RawName).CanonicalName != c.CanonicalName);
            session.CleanupChangeCount = changedCount; session.CleanupApplied = changedCount > 0;
            session.CleanupChanges.AddRange(before.DistinctBy(c => c.Id).Select(c => new ArtistCorrectionCleanupChange { Id = c.Id, RawName = c.RawName, CanonicalName = c.CanonicalName, UpdatedAtUtc = c.UpdatedAtUtc }));
        }
        db.ArtistCorrectionSessions.Add(session); await db.SaveChangesAsync(ct);
        return session.Id;
    }

    private static async Task UpdateArtistCorrectionMappingAsync(
        PelvaZoDbContext db,
        TagNormalizationMapping? mapping,
        string correctedValue,
        string source,
        DateTime updatedAtUtc,
        string? ipiCode = null,
        string? artistType = null,
        string? musicBrainzArtistId = null,
        string? musicBrainzDisambiguation = null,
        bool persist = false)
    {
        if (mapping is null) return;
        mapping.CanonicalValue = correctedValue;
        mapping.ArtistIpiCode = ipiCode;
        mapping.ArtistType = artistType;
        mapping.DecisionSource = source is "System" or "User" ? Enum.Parse<TagNormalizationDecisionSource>(source) : TagNormalizationDecisionSource.User;
        mapping.MusicBrainzArtistId = string.IsNullOrWhiteSpace(musicBrainzArtistId) ? null : musicBrainzArtistId;
        mapping.MusicBrainzDisambiguation = string.IsNullOrWhiteSpace(musicBrainzDisambiguation) ? null : musicBrainzDisambiguation;
        mapping.UpdatedAtUtc = updatedAtUtc;
        db.TagNormalizationMappings.Update(mapping);
        if (persist) { await db.SaveChangesAsync(); }
    }

    private static async Task UpdateArtistDependentMappingsAsync(
        PelvaZoDbContext db,
        IEnumerable<(MappingSnapshot item, string[] names)> dependents,
        string? artistIpiCode = null,
        string? artistType = null,
        string? sourceText = null,
        DateTime updatedAtUtc = default,
        bool persist = false)
    {
        var updated = DateTime.UtcNow;
        foreach (var dependent in dependents)
        {
            var mapping = await db.TagNormalizationMappings.FirstOrDefaultAsync(m => m.RawValueNormalized == dependent.item.RawKey);
            if (mapping is null) { continue; }
            var raw = mapping.RawValue;
            await UpdateArtistCorrectionMappingAsync(
                db,
                mapping,
                $"({string.Join(';', dependent.names.ToArray())}){(raw.Contains(':') ? raw[(raw.IndexOf(':') + 1)..] : "")}",
                sourceText ?? mapping.DecisionSource.ToString(),
                updatedAtUtc == default ? updated : updatedAtUtc,
                artistIpiCode,
                artistType,
                string.IsNullOrWhiteSpace(artistIpiCode) && string.IsNullOrWhiteSpace(artistType) ? mapping.MusicBrainzArtistId : null,
                mapping.MusicBrainzDisambiguation);
        }
        if (persist) { await db.SaveChangesAsync(); }
    }

    private static async Task UpsertArtistCorrectionMappingsAsync(
        PelvaZoDbContext db,
        IEnumerable<(MappingSnapshot item, string? name)> mappings,
        string? artistIpiCode = null,
        string? artistType = null,
        string? sourceText = null,
        DateTime updatedAtUtc = default,
        bool persist = false)
    {
        var updated = DateTime.UtcNow;
        foreach (var mapping in mappings)
        {
            var correctedName = mapping.name ?? mapping.item.RawName;
            var saved = await db.TagNormalizationMappings.FirstOrDefaultAsync(m => m.RawValueNormalized == mapping.item.RawKey);
            if (saved is null)
            {
                // The legacy table requires a non-null historical correction, but it is
                // intentionally just original file spelling when only an IPI/type was
                // approved.
                db.TagNormalizationMappings.Add(new TagNormalizationMapping
                {
                    RawValue = mapping.item.RawName,
                    RawValueNormalized = mapping.item.RawKey,
                    CanonicalValue = correctedName,
                    TagFieldKind = mapping.item.RawName.Contains('(') && mapping.item.RawName.Contains(')')
                        ? TagFieldKind.AlbumArtist : TagFieldKind.Artist,
                    ArtistIpiCode = artistIpiCode,
                    ArtistType = artistType,
                    DecisionSource = sourceText is "System" or "User" ? Enum.Parse<TagNormalizationDecisionSource>(sourceText) : TagNormalizationDecisionSource.User,
                    UpdatedAtUtc = updatedAtUtc == default ? DateTime.UtcNow : updatedAtUtc
                });
                continue;
            }
            await UpdateArtistCorrectionMappingAsync(db, saved, correctedName,
                sourceText ?? saved.DecisionSource.ToString(), updatedAtUtc == default ? updated : updatedAtUtc,
                artistIpiCode ?? saved.ArtistIpiCode,
                artistType ?? saved.ArtistType);
        }
        if (persist) { await db.SaveChangesAsync(); }
    }

    private static MappingSnapshot ToSnapshot(TagNormalizationMapping m) =>
        new(m.Id, m.TagFieldKind.ToString(), m.RawValue, m.RawValueNormalized, m.CanonicalValue, m.ArtistIpiCode, m.ArtistType,
            m.DecisionSource.ToString(), m.MusicBrainzArtistId, m.MusicBrainzDisambiguation);

    private static string ResolveName(string name, IEnumerable<MappingSnapshot> mappings, ArtistCorrectionKind kind = ArtistCorrectionKind.Display)
    {
        var aliases = mappings.Where(m => m.Kind == kind.ToString() || Enum.IsDefined(typeof(TagFieldKind), m.Kind)).ToDictionary(m => m.RawKey, m => m.CanonicalName, StringComparer.Ordinal);
        return ResolveName(name, aliases);
    }

    private static string ResolveName(string name, IReadOnlyDictionary<string, string> aliases)
    {
        var current = name;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (seen.Add(Key(current)) && aliases.TryGetValue(Key(current), out var next)) current = next;
        return current;
    }
}
