using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment.RateLimiting;

namespace PelvaZo.Services.Scrobbling;

/// <summary>
/// Last.fm scrobbling protocol rules, and the delivery of plays: each scrobble is queued in
/// PendingScrobbles under the account (or the not yet verified session) that owned it, and the
/// queue is sent in batches to the current verified account over the "LastFmScrobbling" HTTP
/// client, whose base address the registration sets. Plays stay queued while delivery waits.
/// </summary>
public sealed class LastFmScrobblingService(
    IHttpClientFactory http, ApiRateLimiter limiter, IApiCredentialProvider credentials,
    IDbContextFactory<PelvaZoDbContext> db, ILastFmAccountSessionService accounts,
    ILogger<LastFmScrobblingService> logger, IConnectivityService? connectivity = null,
    TimeProvider? clock = null) : ILastFmScrobblingService
{
    /// <summary>Last.fm takes at most 50 plays per track.scrobble call.</summary>
    private const int BatchSize = 50;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly object _gate = new();
    private bool _sending;
    private DateTimeOffset? _lastAttemptAt, _retryAt;
    private LastFmDeliveryOutcome? _lastOutcome;
    /// <summary>
    /// The session a Last.fm request error blocked: error 9 (invalid session) needs a reconnect,
    /// other permanent errors new API credentials. A new session (fingerprint) is not blocked.
    /// </summary>
    private (string Fingerprint, LastFmDeliveryWaiting Waiting)? _blocked;

    private sealed record Session(string ApiKey, string SessionKey, string Secret);

    /// <summary>
    /// The api_sig Last.fm requires on signed calls: every parameter except format and callback,
    /// as name then value in ordinal name order, followed by the shared secret, MD5-hashed and
    /// written as lowercase hex.
    /// </summary>
    public static string ComputeApiSig(IEnumerable<KeyValuePair<string, string>> parameters, string secret)
    {
        var text = new StringBuilder();
        foreach (var (name, value) in parameters.Where(p => p.Key is not ("format" or "callback")).OrderBy(p => p.Key, StringComparer.Ordinal))
            text.Append(name).Append(value);
        text.Append(secret);
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }

    public bool IsActive => accounts.State is { Enabled: true, AccountKey: not null };

    public async Task<LastFmDeliveryStatus> GetDeliveryStatusAsync(CancellationToken cancellationToken = default)
    {
        await accounts.InitializeAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate) return new LastFmDeliveryStatus(Waiting(accounts.State), _lastAttemptAt, _lastOutcome, _retryAt);
    }

    /// <summary>Called under _gate or with a snapshot of the fields.</summary>
    private LastFmDeliveryWaiting Waiting(LastFmAccountState state) =>
        !state.Enabled ? LastFmDeliveryWaiting.Disabled
        : _sending ? LastFmDeliveryWaiting.Sending
        : connectivity is { IsEffectivelyOnline: false } ? LastFmDeliveryWaiting.Offline
        : _blocked is { } blocked && blocked.Fingerprint == state.SessionFingerprint ? blocked.Waiting
        : state.AccountKey is null ? LastFmDeliveryWaiting.Unverified
        : _retryAt > _clock.GetUtcNow() ? LastFmDeliveryWaiting.RetryDelay
        : LastFmDeliveryWaiting.Ready;

    /// <summary>
    /// Sent only while the play's owner is the current collection context and delivery is ready;
    /// a now-playing notice is never queued.
    /// </summary>
    public async Task UpdateNowPlayingAsync(LastFmOwnedPlay play, CancellationToken cancellationToken = default)
    {
        var state = accounts.State;
        Session? session;
        lock (_gate) session = play.Owner == state.CollectionContext && Waiting(state) == LastFmDeliveryWaiting.Ready ? ReadSession(state) : null;
        if (session is null) return;
        var parameters = new Dictionary<string, string> { ["method"] = "track.updateNowPlaying" };
        AddPlay(parameters, play.Artist, play.Track, play.Album, play.AlbumArtist, play.TrackNumber, play.DurationSeconds, "");
        await SendAsync(session, parameters, cancellationToken).ConfigureAwait(false);
    }

    public async Task ScrobbleAsync(LastFmOwnedPlay play, CancellationToken cancellationToken = default)
    {
        await using (var context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            context.PendingScrobbles.Add(new PendingScrobble
            {
                Artist = play.Artist, Track = play.Track, Album = play.Album, AlbumArtist = play.AlbumArtist,
                TrackNumber = play.TrackNumber, DurationSeconds = play.DurationSeconds,
                OwnerAccountKey = play.Owner.AccountKey, OwnerSessionFingerprint = play.Owner.SessionFingerprint,
                Timestamp = play.Timestamp.ToUnixTimeSeconds(), CreatedAt = _clock.GetUtcNow().UtcDateTime,
            });
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        await FlushQueueAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the current account's queued plays, oldest first, while delivery is ready. A session
    /// that is not verified yet is verified first, which gives its held plays the account.
    /// Acknowledged plays leave the queue; the rest stay for a later attempt.
    /// </summary>
    public async Task FlushQueueAsync(CancellationToken cancellationToken = default)
    {
        if (accounts.State is { Enabled: true, SessionFingerprint: not null, AccountKey: null })
            await accounts.VerifyAsync(cancellationToken).ConfigureAwait(false);
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = accounts.State;
            Session? session;
            lock (_gate)
            {
                session = Waiting(state) == LastFmDeliveryWaiting.Ready ? ReadSession(state) : null;
                if (session is null) return;
                _sending = true; _lastAttemptAt = _clock.GetUtcNow(); _lastOutcome = LastFmDeliveryOutcome.Sending;
            }
            var outcome = LastFmDeliveryOutcome.Completed;
            try
            {
                await using var context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
                while (true)
                {
                    var batch = await context.PendingScrobbles.Where(p => p.OwnerAccountKey == state.AccountKey)
                        .OrderBy(p => p.Timestamp).ThenBy(p => p.Id).Take(BatchSize).ToListAsync(cancellationToken).ConfigureAwait(false);
                    if (batch.Count == 0) break;
                    var parameters = new Dictionary<string, string> { ["method"] = "track.scrobble" };
                    for (var i = 0; i < batch.Count; i++)
                    {
                        var play = batch[i];
                        AddPlay(parameters, play.Artist, play.Track, play.Album, play.AlbumArtist, play.TrackNumber, play.DurationSeconds, $"[{i}]");
                        parameters[$"timestamp[{i}]"] = play.Timestamp.ToString(CultureInfo.InvariantCulture);
                    }
                    var reply = await SendAsync(session, parameters, cancellationToken).ConfigureAwait(false);
                    if (!ScrobbleBatchAcknowledgement.TryParse(reply, batch, out _, out var error))
                    {
                        outcome = LastFmDeliveryOutcome.Retained;
                        lock (_gate)
                        {
                            // Errors 11, 16 and 29 (service offline, temporary error, rate limit) and
                            // unreadable replies are retried later; any other error blocks the session.
                            if (error is 9) _blocked = (state.SessionFingerprint!, LastFmDeliveryWaiting.Reconnect);
                            else if (error is not (null or 11 or 16 or 29)) _blocked = (state.SessionFingerprint!, LastFmDeliveryWaiting.RequestBlocked);
                            else _retryAt = _clock.GetUtcNow() + RetryDelay;
                        }
                        logger.LogWarning("Last.fm did not acknowledge {Count} plays (error {Error}); they stay queued", batch.Count, error);
                        break;
                    }
                    context.PendingScrobbles.RemoveRange(batch);
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
                if (outcome == LastFmDeliveryOutcome.Completed) lock (_gate) _retryAt = null;
            }
            catch (Exception ex)
            {
                outcome = LastFmDeliveryOutcome.Interrupted;
                if (cancellationToken.IsCancellationRequested) throw;
                lock (_gate) _retryAt = _clock.GetUtcNow() + RetryDelay;
                logger.LogWarning("Last.fm delivery interrupted ({ErrorType}); plays stay queued", ex.GetType().Name);
            }
            finally
            {
                lock (_gate) { _sending = false; _lastOutcome = outcome; }
            }
        }
        finally { _flushGate.Release(); }
    }

    public async Task<int> GetPendingCountAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.PendingScrobbles.CountAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The stored session, when it is the one the account state describes.</summary>
    private Session? ReadSession(LastFmAccountState state)
    {
        var key = credentials.GetCredential(LastFmAccountSessionService.KeyResource);
        var session = credentials.GetCredential(LastFmAccountSessionService.SessionResource);
        var secret = credentials.GetCredential(LastFmAccountSessionService.SecretResource);
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(session) || string.IsNullOrWhiteSpace(secret)) return null;
        return LastFmAccountSessionService.FingerprintFor(key, session, secret) == state.SessionFingerprint ? new(key, session, secret) : null;
    }

    /// <summary>Unknown album, album artist, number and duration are left out.</summary>
    private static void AddPlay(Dictionary<string, string> parameters, string artist, string track, string? album,
        string? albumArtist, int? trackNumber, int? duration, string index)
    {
        parameters["artist" + index] = artist;
        parameters["track" + index] = track;
        if (!string.IsNullOrEmpty(album)) parameters["album" + index] = album;
        if (!string.IsNullOrEmpty(albumArtist)) parameters["albumArtist" + index] = albumArtist;
        if (trackNumber is > 0) parameters["trackNumber" + index] = trackNumber.Value.ToString(CultureInfo.InvariantCulture);
        if (duration is > 0) parameters["duration" + index] = duration.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A signed POST; the reply body is returned whatever the HTTP status.</summary>
    private async Task<string> SendAsync(Session session, Dictionary<string, string> parameters, CancellationToken cancellationToken)
    {
        parameters["api_key"] = session.ApiKey;
        parameters["sk"] = session.SessionKey;
        parameters["api_sig"] = ComputeApiSig(parameters, session.Secret);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30), _clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        return await limiter.ExecuteAsync("LastFm", async () =>
        {
            using var client = http.CreateClient("LastFmScrobbling");
            using var response = await client.PostAsync("", new FormUrlEncodedContent(parameters), linked.Token).ConfigureAwait(false);
            return await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
        }, linked.Token).ConfigureAwait(false);
    }
}
