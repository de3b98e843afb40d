using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Reads the behaviour toggle that decides whether the music library scan enriches newly added
/// albums automatically. Defaults to on when no preference value exists yet.
/// </summary>
internal static class AutoEnrichOnScanPreference
{
    public static async Task<bool> IsAutoEnrichOnScanEnabledAsync(this PelvaZoDbContext context,
        CancellationToken cancellationToken)
    {
        // Ordering by Id makes the first preference row the deciding one when several exist.
        bool? enabled = await context.UserPreferences
            .AsNoTracking()
            .OrderBy(p => p.Id)
            .Select(p => p.AutoEnrichOnScan)
            .FirstOrDefaultAsync(cancellationToken);
        // A null means no preference row exists, so auto-enrich defaults to on; only a stored
        // false turns it off.
        return enabled ?? true;
    }
}
