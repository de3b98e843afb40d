using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Endpoints;

/// <summary>
/// Reports the newest track modification time and the track count together, so a caller can tell
/// whether the library has changed.
/// </summary>
internal static class LibraryVersionProbe
{
    public static async Task<(DateTime? Max, int Count)> ProbeAsync(IDbContextFactory<PelvaZoDbContext> factory, CancellationToken ct)
    {
        await using var ctx = await factory.CreateDbContextAsync(ct);
        // MAX(UpdatedAt) gives the latest track modification; Count is returned alongside it.
        var row = await ctx.Tracks
            .Select(t => new { t.UpdatedAt })
            .GroupBy(_ => 1)
            .Select(g => new { Max = (DateTime?)g.Max(x => x.UpdatedAt), Count = g.Count() })
            .FirstOrDefaultAsync(ct);
        // An empty table forms no group, so no row comes back; that case reports no time and zero
        // tracks.
        if (row is null)
            return (null, 0);
        // SQLite doesn't preserve DateTimeKind for MAX(); the value comes back as Unspecified.
        // Pin Kind=Utc so the API emits ISO with a Z suffix and clients interpret it correctly in any TZ.
        var max = row.Max is { } m ? DateTime.SpecifyKind(m, DateTimeKind.Utc) : (DateTime?)null;
        return (max, row.Count);
    }
}
