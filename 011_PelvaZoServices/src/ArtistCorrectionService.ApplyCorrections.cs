/*
 * Rewrites track artist and album-artist names to the canonical names given by stored alias
 * mappings, and returns how many tracks changed. With writeToFile, each canonical group goes
 * through a preview-and-apply step and the per-group counts are summed. Otherwise all tracks are
 * updated in one transaction while holding _gate.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace PelvaZo.Services;

public sealed partial class ArtistCorrectionService : IArtistCorrectionService
{
    public async Task<int> ApplyCorrectionsAsync(bool writeToFile, CancellationToken ct = default)
    {
        EnsureLocal();
        if (writeToFile)
        {
            await using var fileContext = await _contextFactory.CreateDbContextAsync(ct);
            var mappings = await LoadMappingsAsync(fileContext, ct);
            var snapshots = Snapshot(mappings);
            var aliases = AliasMap(snapshots);
            var changed = 0;
            // Raw names are grouped by their resolved name, so a group keyed "A" covers every raw
            // spelling that resolves to "A", plus "A" itself.
            foreach (var group in snapshots.GroupBy(x => ResolveName(x.RawName, aliases)))
            {
                var preview = await CreatePreviewAsync(group.Select(x => x.RawName).Append(group.Key).Distinct(StringComparer.Ordinal).ToArray(), group.Key, ct);
                var result = await ApplyPreviewAsync(preview.Token, true, ct);
                changed += result.TracksChanged;
            }
            return changed;
        }

        // Only this branch waits on _gate, and the finally block releases it even if saving or
        // committing throws.
        await _gate.WaitAsync(ct);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            await using var transaction = await context.Database.BeginTransactionAsync(ct);
            var mappings = await LoadMappingsAsync(context, ct);
            var aliases = AliasMap(Snapshot(mappings));
            var changed = 0;
            foreach (var track in await context.Tracks.ToListAsync(ct))
            {
                var artist = ResolveName(track.Artist, aliases);
                var album = ResolveName(track.AlbumArtist, aliases);
                // Tracks that already hold the resolved names are skipped, so UpdatedAt and the
                // count change only for real edits.
                if (artist == track.Artist && album == track.AlbumArtist) continue;
                track.Artist = artist;
                track.AlbumArtist = album;
                track.UpdatedAt = DateTime.UtcNow;
                changed++;
            }
            await context.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            // Listeners are notified only after the commit succeeds, and only when at least one
            // track changed.
            if (changed > 0) NotifyChanged();
            return changed;
        }
        finally
        {
            _gate.Release();
        }
    }
}
