using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Endpoints;

/// <summary>
/// Low-cost server-side probe that returns the playlist's last-modified timestamp
/// without bulk row loads. Lets a client decide whether its cached server copy
/// is still fresh without fetching the full summaries/detail body.
/// </summary>
/// <remarks>
/// Uses <see cref="IDbContextFactory{TContext}"/> rather than a scoped
/// <see cref="PelvaZoDbContext"/> instance, creating a fresh, short-lived
/// context per operation.
///
/// <c>GroupBy(x =&gt; 1)</c> translates to a single <c>MAX(p.updated_at), COUNT(*)</c>
/// SQL aggregate with no per-row materialization.
/// </remarks>
internal static class PlaylistVersionProbe
{
    public static async Task<(DateTime? UpdatedAt, int Count)> ProbeListAsync(
        IDbContextFactory<PelvaZoDbContext> factory,
        CancellationToken ct)
    {
        // A context is created and disposed per call, so nothing is cached or tracked between
        // probes.
        await using var ctx = await factory.CreateDbContextAsync(ct);
        var stats = await ctx.Playlists
            .Select(p => new { p.UpdatedAt })
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Max = (DateTime?)g.Max(x => x.UpdatedAt),
                Count = g.Count(),
            })
            .FirstOrDefaultAsync(ct);

        // With no playlists the grouped query yields no group at all, so the empty table reads as
        // null here rather than as a zero count.
        if (stats is null)
            return (null, 0);

        // Stamp Utc at the read seam so the value's Kind doesn't depend on
        // driver behaviour.
        var maxIsoUtc = stats.Max.HasValue
            ? DateTime.SpecifyKind(stats.Max.Value, DateTimeKind.Utc)
            : (DateTime?)null;

        return (maxIsoUtc, stats.Count);
    }

    /// <summary>
    /// Detail-screen probe. Returns the playlist footprint (UpdatedAt, TrackCount,
    /// TrackChecksum) for one id. TrackChecksum is an order-encoded sum of
    /// trackId × (position+1) — a cheap derived fingerprint that also changes
    /// when tracks are reordered. Null when the playlist doesn't exist.
    /// </summary>
    /// <remarks>
    /// Reads the playlist's UpdatedAt as a single column and a Select-only
    /// projection of the track rows, which are then hashed in application code.
    /// </remarks>
    public static async Task<(DateTime UpdatedAt, int TrackCount, long Checksum)?> ProbeDetailAsync(
        IDbContextFactory<PelvaZoDbContext> factory,
        int playlistId,
        CancellationToken ct)
    {
        await using var ctx = await factory.CreateDbContextAsync(ct);

        // Projected as nullable so a missing row reads as null, meaning
        // "no such playlist".
        var header = await ctx.Playlists
            .Where(p => p.Id == playlistId)
            .Select(p => (DateTime?)p.UpdatedAt)
            .FirstOrDefaultAsync(ct);

        // A playlist with no tracks still has a header, so it returns count 0 and checksum 0, not
        // null.
        if (!header.HasValue)
            return null;

        // Materialise only (TrackId, Position) — small columns.
        var pairs = await ctx.PlaylistTracks
            .Where(pt => pt.PlaylistId == playlistId)
            .Select(pt => new { pt.TrackId, pt.Position })
            .ToListAsync(ct);

        // The product is widened to long before multiplying so large ids times positions don't
        // overflow int.
        long checksum = 0;
        // Position + 1 makes position 0 count, so moving a track changes the sum. Example: track 7
        // at position 0 and track 9 at position 1 give 7×1 + 9×2 = 25; swapped they give 9×1 + 7×2
        // = 23.
        foreach (var p in pairs)
            checksum += (long)p.TrackId * (p.Position + 1);

        // Stamp Utc explicitly at the boundary so the value's Kind is Utc.
        var playlistUpdatedAt = DateTime.SpecifyKind(header.Value, DateTimeKind.Utc);

        // The count comes from the materialised rows, so it always agrees with the rows summed
        // into the checksum.
        return (playlistUpdatedAt, pairs.Count, checksum);
    }
}
