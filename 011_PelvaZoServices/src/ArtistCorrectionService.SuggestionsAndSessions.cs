/*
 * Builds artist-name suggestions by grouping every artist and album-artist string from the track
 * table and the stored mappings under a shared match key. It also applies or reverts a session's
 * stored correction changes on the audio files' tags. GetSuggestionsAsync reads tracks and
 * mappings from a fresh context, routes each name through the alias map before normalizing it, and
 * picks one recommended spelling per group. ProcessSessionAsync walks the session's changes in Id
 * order and reads each file's current tags through the tag service. It compares them with the
 * stored before or after snapshot to detect manual edits, then writes and saves per change, so
 * earlier results persist if a later one throws.
 */
using System.Linq.Expressions;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services;

public sealed partial class ArtistCorrectionService : IArtistCorrectionService
{
    public async Task<IReadOnlyList<ArtistNameSuggestion>> GetSuggestionsAsync(string? focusArtist, CancellationToken ct = default)
    {
        EnsureLocal();

        await using PelvaZoDbContext context = await _contextFactory.CreateDbContextAsync(ct);

        var tracks = await context.Tracks
            .AsNoTracking()
            .Select(x => new { x.Artist, x.AlbumArtist })
            .ToListAsync(ct);

        MappingSnapshot[] mappings = Snapshot(await LoadMappingsAsync(context, ct));
        Dictionary<string, string> aliases = AliasMap(mappings);

        // Mapping raw and canonical names are included even when no track uses them. Distinct is
        // ordinal, so case variants stay separate entries.
        string[] names = [.. tracks
            .SelectMany(x => new[] { x.Artist, x.AlbumArtist })
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .Concat(mappings.SelectMany(x => new[] { x.RawName, x.CanonicalName }))
            .Distinct(StringComparer.Ordinal)];

        // Counts use exact ordinal spelling, and names that come only from mappings get zero
        // through GetValueOrDefault.
        Dictionary<string, int> artistCounts = tracks
            .Where(x => x.Artist is not null)
            .GroupBy(x => x.Artist!, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);

        Dictionary<string, int> albumArtistCounts = tracks
            .Where(x => x.AlbumArtist is not null)
            .GroupBy(x => x.AlbumArtist!, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);

        // When a name's key is in the alias map, its match key is normalized from the alias
        // target, so a raw name lands in the same group as its canonical name.
        IEnumerable<ArtistNameVariant> variants = names.Select(name => new ArtistNameVariant(
            name,
            ArtistTagVariantBuilder.NormalizeForMatch(aliases.TryGetValue(Key(name), out string? alias) ? alias : name),
            artistCounts.GetValueOrDefault(name),
            albumArtistCounts.GetValueOrDefault(name)));

        IEnumerable<ArtistNameSuggestion> suggestions = variants
            .GroupBy(x => x.MatchKey)
            .Where(group => group.Sum(item => item.ArtistCount + item.AlbumArtistCount) > 0)
            .Select(group =>
            {
                // A focus artist whose normalized lookup form matches a variant overrides the
                // ranking for that group only.
                ArtistNameVariant? focused = !string.IsNullOrWhiteSpace(focusArtist)
                    ? group.FirstOrDefault(item => NormalizeLookup(item.Name) == NormalizeLookup(focusArtist))
                    : null;

                // Ranking: most uses, then an uppercase first letter, then the shorter name, then
                // ordinal order. For example, "the band" and "The Band" with 3 uses each tie on
                // count, so "The Band" wins on the uppercase test.
                ArtistNameVariant recommended = focused ?? group
                    .OrderByDescending(item => item.ArtistCount + item.AlbumArtistCount)
                    .ThenByDescending(item => char.IsUpper(item.Name[0]))
                    .ThenBy(item => item.Name.Length)
                    .ThenBy(item => item.Name, StringComparer.Ordinal)
                    .First();

                return new ArtistNameSuggestion(
                    recommended.Name,
                    recommended.MatchKey,
                    recommended.ArtistCount,
                    recommended.AlbumArtistCount,
                    [.. group.OrderBy(item => item.Name, StringComparer.Ordinal).Select(item => item.Name)]);
            })
            .OrderBy(x => x.RecommendedName, StringComparer.Ordinal);

        return [.. suggestions];
    }

    public async Task<(int Processed, int Failed)> ProcessSessionAsync(int sessionId, int? changeId, bool undo, CancellationToken ct = default)
    {
        EnsureLocal();

        await using PelvaZoDbContext context = await _contextFactory.CreateDbContextAsync(ct);
        ArtistCorrectionSession? session = await context.ArtistCorrectionSessions.FirstOrDefaultAsync(x => x.Id == sessionId, ct);
        // A missing session is reported as one failure with nothing processed.
        if (session is null) return (0, 1);

        int processed = 0;
        int failed = 0;

        // A null changeId selects every change in the session; otherwise only the matching change
        // within this session.
        List<ArtistCorrectionChange> changes = await context.ArtistCorrectionChanges
            .Where(x => x.SessionId == sessionId && (changeId == null || x.Id == changeId))
            .OrderBy(x => x.Id)
            .ToListAsync(ct);

        foreach (ArtistCorrectionChange change in changes)
        {
            ct.ThrowIfCancellationRequested();

            if (undo)
            {
                // Only completed changes that have after tags are reverted. Any other change still
                // falls through to the recount and save below.
                if (change.Status == ProcessingStatus.Completed && change.AfterTags is not null)
                {
                    Track? track = await context.Tracks.FirstOrDefaultAsync(x => x.Id == change.TrackId, ct);
                    if (track is null)
                    {
                        failed++;
                        continue;
                    }

                    ArtistTagReadResult read = await _tagService.ReadArtistTagsAsync(track.FilePath, ct);
                    // Differing tags mean the file was edited after the correction, so the change
                    // is skipped rather than overwritten, and it is not counted as a failure.
                    if (!TagSnapshotsEqual(read.Variant, change.AfterTags!.Primary))
                    {
                        change.Status = ProcessingStatus.Skipped;
                        change.Error = "Manual edit detected after correction; undo skipped.";
                        // Recounts before saving because this change has left the Completed state.
                        session.ChangedCount = await context.ArtistCorrectionChanges.CountAsync(x => x.SessionId == sessionId && x.Status == ProcessingStatus.Completed, ct);
                        await context.SaveChangesAsync(ct);
                        continue;
                    }

                    TagWriteResult write = await _tagService.WriteArtistTagsAsync(track.FilePath, change.BeforeTags, ct);
                    if (!write.Success)
                    {
                        change.Status = ProcessingStatus.Failed;
                        change.Error = write.Error;
                        failed++;
                    }
                    else
                    {
                        track.IsModified = true;
                        change.Status = ProcessingStatus.Undone;
                        change.CompletedAt = DateTime.UtcNow;
                        processed++;
                    }
                }

                session.ChangedCount = await context.ArtistCorrectionChanges.CountAsync(x => x.SessionId == sessionId && x.Status == ProcessingStatus.Completed, ct);
                await context.SaveChangesAsync(ct);
                continue;
            }

            // Changes that are already completed are not rewritten on a re-run and trigger no
            // save.
            if (change.Status == ProcessingStatus.Completed) continue;

            Track? writeTrack = await context.Tracks.FirstOrDefaultAsync(x => x.Id == change.TrackId, ct);
            if (writeTrack is null)
            {
                change.Status = ProcessingStatus.Failed;
                change.Error = "Track not found.";
                failed++;
                await context.SaveChangesAsync(ct);
                continue;
            }

            ArtistTagReadResult snapshot = await _tagService.ReadArtistTagsAsync(writeTrack.FilePath, ct);
            if (snapshot.Error is not null)
            {
                change.Status = ProcessingStatus.Failed;
                change.Error = snapshot.Error;
                failed++;
                await context.SaveChangesAsync(ct);
                continue;
            }

            // Only fields exactly equal to the raw name are replaced. For example, Artist "Foo"
            // and AlbumArtist "Various" with raw name "Foo" and canonical name "FOO" become
            // ("FOO", "Various").
            ArtistTagVariant after = new(
                snapshot.Variant.Artist == change.RawName ? change.CanonicalName : snapshot.Variant.Artist,
                snapshot.Variant.AlbumArtist == change.RawName ? change.CanonicalName : snapshot.Variant.AlbumArtist);

            // When neither field held the raw name, the rebuilt variant matches the snapshot. This
            // test runs before the preview comparison, so such a file is skipped with this message
            // even if it was edited.
            if (after == snapshot.Variant)
            {
                change.Status = ProcessingStatus.Skipped;
                change.Error = "No supported tag changed.";
                await context.SaveChangesAsync(ct);
                continue;
            }

            if (!TagSnapshotsEqual(snapshot.Variant, change.BeforeTags.Primary))
            {
                change.Status = ProcessingStatus.Skipped;
                change.Error = "Manual edit detected since preview.";
                // Stores the file's current tags on the skipped change so the divergence can be
                // seen.
                change.AfterTags = new TagSnapshot(snapshot);
                await context.SaveChangesAsync(ct);
                continue;
            }

            TagWriteResult result = await _tagService.WriteArtistTagsAsync(writeTrack.FilePath, after, ct);
            if (!result.Success)
            {
                change.Status = ProcessingStatus.Failed;
                change.Error = result.Error;
                failed++;
                await context.SaveChangesAsync(ct);
                continue;
            }

            change.Status = ProcessingStatus.Completed;
            change.Warning = result.Warning;
            // The after snapshot comes from the write result's before and after values, not from
            // reading the file again.
            change.AfterTags = new TagSnapshot(new ArtistTagReadResult(result.Before!, result.After));
            change.CompletedAt = DateTime.UtcNow;
            writeTrack.IsModified = true;
            processed++;
            await context.SaveChangesAsync(ct);
        }

        // The write path never updates ChangedCount per change, so this final recount is what
        // brings it up to date.
        session.ChangedCount = await context.ArtistCorrectionChanges.CountAsync(x => x.SessionId == sessionId && x.Status == ProcessingStatus.Completed, ct);
        await context.SaveChangesAsync(ct);
        return (processed, failed);
    }
}
