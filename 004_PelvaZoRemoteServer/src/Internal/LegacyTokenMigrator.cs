using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Server.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Moves a token from the old single-token file into a per-device row, stored as its hash.
/// </summary>
internal static class LegacyTokenMigrator
{
    // Stable, well-known label so the operator can identify the migrated
    // row in the UI and CLI.
    public const string LegacyDeviceName = "legacy";

    public static async Task RunAsync(
        IDbContextFactory<PelvaZoDbContext> factory,
        ISecureTokenStore legacyStore,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // If the per-device table already has credentials, the migration
        // already happened on a previous start (or the operator created
        // credentials via the new UI / CLI first and the legacy lingering
        // row is stale). Either way we leave the legacy store untouched —
        // re-running this would create a duplicate per-device entry with
        // the same bearer the operator may have intentionally rotated.
        if (await db.RemoteTokens.AnyAsync(ct).ConfigureAwait(false))
            return;

        var token = await legacyStore.TryGetAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
            return;

        var row = new RemoteToken
        {
            Name = LegacyDeviceName,
            TokenHash = TokenService.HashToken(token),
            CreatedAt = DateTime.UtcNow,
        };
        // The row is committed before the legacy file is cleared. If clearing fails, the next
        // start sees rows and skips, so no duplicate row is made.
        db.RemoteTokens.Add(row);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Cleared only after the save, so a failed save leaves the legacy token in place for a
        // retry on the next start.
        await legacyStore.ClearAsync(ct).ConfigureAwait(false);
        logger.LogInformation(
            "Migrated legacy single-token credential into remote_tokens as id={TokenId} name={Name}",
            row.Id,
            row.Name);
    }
}
