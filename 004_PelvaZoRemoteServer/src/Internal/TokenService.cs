/*
 * Issues, checks, lists and revokes remote access tokens. Only a SHA-256 hash of each token is
 * stored, and the raw token is handed out once, at minting. ValidateAsync finds the row by hashing
 * the presented token. It then records the last-used time and client IP, throttled to one write
 * per token every 30 seconds through an in-memory map. RevokeAsync stamps the row, drops the
 * token's throttle entry and publishes a revocation event to an optional bus.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Services.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Remote.Server.Internal;

internal sealed class TokenService : ITokenService
{
    internal static readonly TimeSpan LastUsedWriteThrottle = TimeSpan.FromSeconds(30);

    private readonly IDbContextFactory<PelvaZoDbContext> _factory;
    private readonly ILogger<TokenService> _logger;
    private readonly TimeProvider _clock;
    private readonly IDomainEventBus? _bus;
    /// <summary>
    /// Time of the last successful last-used write per token id. It lives only in memory, so after
    /// a restart the first validation of each token writes again.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTimeOffset> _lastWrittenAt = new();

    public TokenService(
        IDbContextFactory<PelvaZoDbContext> factory,
        ILogger<TokenService> logger,
        TimeProvider? clock = null,
        IDomainEventBus? bus = null)
    {
        _factory = factory;
        _logger = logger;
        // An injected TimeProvider lets the throttle and timestamps be driven by a test clock.
        _clock = clock ?? TimeProvider.System;
        _bus = bus;
    }

    public async Task<RemoteToken?> ValidateAsync(string rawToken, string clientIp, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(rawToken))
        {
            return null;
        }

        // Lookup is by hash, so the raw token is never stored or compared directly.
        var hash = HashToken(rawToken);

        await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.RemoteTokens.FirstOrDefaultAsync(t => t.TokenHash == hash, ct).ConfigureAwait(false);
        // A revoked token is rejected the same way as an unknown one.
        if (row is null || row.RevokedAt is not null)
        {
            return null;
        }

        // Errors inside are swallowed, so a failed bookkeeping write never changes the validation
        // result.
        await MaybeUpdateLastUsedAsync(row.Id, clientIp, ct).ConfigureAwait(false);
        return row;
    }

    public async Task<MintedToken> MintAsync(string deviceName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            throw new ArgumentException("Device name is required.", nameof(deviceName));
        }

        // 32 random bytes encode to 44 Base64 characters with one '=' pad; trimming the pad gives
        // a 43-character URL-safe token.
        var raw = Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        var hash = HashToken(raw);

        var row = new RemoteToken
        {
            Name = deviceName.Trim(),
            TokenHash = hash,
            CreatedAt = _clock.GetUtcNow().UtcDateTime,
        };

        await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        db.RemoteTokens.Add(row);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        _logger.LogInformation(
            "Minted remote token id={TokenId} for device={DeviceName}",
            row.Id,
            row.Name);

        // This is the only place the raw token leaves the service; the saved row holds just its
        // hash.
        return new MintedToken(row.Id, row.Name, raw);
    }

    public async Task<IReadOnlyList<RemoteToken>> ListAsync(bool includeRevoked, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        IQueryable<RemoteToken> q = db.RemoteTokens.AsNoTracking();
        if (!includeRevoked)
        {
            q = q.Where(t => t.RevokedAt == null);
        }

        return await q.OrderBy(t => t.Id).ToListAsync(ct).ConfigureAwait(false);
    }

    public async Task<bool> RevokeAsync(int tokenId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.RemoteTokens.FirstOrDefaultAsync(t => t.Id == tokenId, ct).ConfigureAwait(false);
        if (row is null)
        {
            return false;
        }

        // Revoking twice returns true without changing RevokedAt or publishing a second event.
        if (row.RevokedAt is not null)
        {
            return true;
        }

        var revokedAt = _clock.GetUtcNow();
        row.RevokedAt = revokedAt.UtcDateTime;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Cleared after the save, so the throttle no longer suppresses writes for this id.
        _lastWrittenAt.TryRemove(tokenId, out _);

        _logger.LogInformation("Revoked remote token id={TokenId}", tokenId);

        // Notify subscribers.
        _bus?.Publish(new TokenRevokedEvent(tokenId));

        return true;
    }

    private async Task MaybeUpdateLastUsedAsync(int tokenId, string clientIp, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // Example: a write at 10:00:00 suppresses validations until 10:00:30; one at 10:00:20
        // skips, and one at 10:00:31 writes.
        if (_lastWrittenAt.TryGetValue(tokenId, out var last) && now - last < LastUsedWriteThrottle)
        {
            return;
        }

        try
        {
            await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // Re-read in a fresh context, so a token revoked since validation is not touched.
            var row = await db.RemoteTokens.FirstOrDefaultAsync(t => t.Id == tokenId, ct).ConfigureAwait(false);
            if (row is null || row.RevokedAt is not null)
            {
                return;
            }

            row.LastUsedAt = now.UtcDateTime;
            row.LastUsedIp = clientIp;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // Recorded only after a successful save, so a failed write is retried on the next
            // validation.
            _lastWrittenAt[tokenId] = now;
        }
        catch (OperationCanceledException)
        {
            // request aborted — don't log
        }
        catch (Exception ex)
        {
            // Don't let a transient persist failure block request authentication.
            _logger.LogDebug(ex, "Failed to update last-used for remote token id={TokenId}", tokenId);
        }
    }

    internal static string HashToken(string rawToken)
    {
        // SHA-256 always produces 32 bytes, so a stack buffer of that size fits exactly.
        Span<byte> bytes = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(rawToken), bytes);
        return Base64UrlEncode(bytes);
    }

    private static string Base64UrlEncode(ReadOnlySpan<byte> bytes)
    {
        var s = Convert.ToBase64String(bytes);
        // Converts standard Base64 to the URL-safe alphabet without padding.
        return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
