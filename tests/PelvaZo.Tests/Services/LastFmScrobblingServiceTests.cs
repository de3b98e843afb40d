/*
 * Tests Last.fm scrobbling in two ways: a playback hook fed with simulated observations, and a
 * delivery run against a recording HTTP handler. CreateAsync builds a host with in-memory
 * credentials, the rate limiter, the account session service and the scrobbling service, plus a
 * named "LastFmScrobbling" HTTP client that each test configures. It then stores the API key,
 * shared secret and session key, turns scrobbling on, and records a session binding whose
 * fingerprint is computed from those same three values. InitializeAsync runs only after all of
 * this is saved. The tests then read the pending queue, the delivery status and the account
 * summary to see what was kept or sent.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Services.MetadataEnrichment.RateLimiting;
using PelvaZo.Services.Scrobbling;
using PelvaZo.Tests.Client;
using PelvaZo.Tests.RemoteServer;

namespace PelvaZo.Tests.Services;

public sealed class LastFmScrobblingServiceTests
{
    /// <summary>
    /// In-memory credential store keyed by resource name. The user name is ignored and storing a
    /// name again overwrites the earlier password.
    /// </summary>
    private sealed class Credentials : IApiCredentialProvider
    {
        private readonly Dictionary<string, string> _values = new();
        public string? GetCredential(string resourceName) => _values.GetValueOrDefault(resourceName);
        public void StoreCredential(string resourceName, string userName, string password) => _values[resourceName] = password;
        public void RemoveCredential(string resourceName) => _values.Remove(resourceName);
        public bool HasCredential(string resourceName) => _values.ContainsKey(resourceName);
    }

    /// <summary>The playback observations a player's observation source would raise.</summary>
    private sealed class Observations : IPlaybackObservationSource
    {
        /// <summary>
        /// Raise invokes the handlers synchronously on the caller's thread, so each observation
        /// reaches the hook in the order Play raises it. Sample does nothing here.
        /// </summary>
        public event EventHandler<PlaybackObservation>? Observation;
        public void Sample() { }
        public void Raise(PlaybackObservation observation) => Observation?.Invoke(this, observation);
    }

    /// <summary>
    /// A host with scrobbling turned on and a stored Last.fm session verified as "account", whose
    /// Last.fm client goes through <paramref name="lastFm"/>.
    /// </summary>
    private static async Task<ServicesHost> CreateAsync(Action<IHttpClientBuilder> lastFm)
    {
        // Created before the host so the same instance can be registered as the singleton and
        // filled in after the host is built.
        var credentials = new Credentials();
        var host = await ServicesHost.CreateAsync(s =>
        {
            s.AddSingleton<IApiCredentialProvider>(credentials).AddSingleton<ApiRateLimiter>()
                .AddSingleton<ILastFmAccountSessionService, LastFmAccountSessionService>()
                .AddSingleton<ILastFmScrobblingService, LastFmScrobblingService>();
            // The caller's action configures the named client: a base address on an unused port in
            // the first test, a recording primary handler in the second.
            lastFm(s.AddHttpClient("LastFmScrobbling"));
        });
        // The key, session key and secret stored here are the same three values passed to
        // FingerprintFor below, in the order key, session, secret, so the binding matches the
        // stored session.
        credentials.StoreCredential("MusicPlayer:LastFm", "PelvaZo", "key");
        credentials.StoreCredential("MusicPlayer:LastFmSharedSecret", "PelvaZo", "secret");
        credentials.StoreCredential("MusicPlayer:LastFmSessionKey", "PelvaZo", "session");
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            (await db.UserPreferences.SingleAsync()).EnableLastFmScrobbling = true;
            db.LastFmSessionBindings.Add(new LastFmSessionBinding
            {
                SessionFingerprint = LastFmAccountSessionService.FingerprintFor("key", "session", "secret"),
                AccountKey = "account", Username = "listener", RegisteredUnixTime = 1, VerifiedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync();
        }
        // Runs after the credentials and the binding are saved, so the session service starts from
        // a state where "account" is the verified account.
        await host.Get<ILastFmAccountSessionService>().InitializeAsync();
        return host;
    }

    [Fact]
    public async Task A_play_heard_long_enough_is_queued_for_the_verified_account_and_stays_queued_while_Last_fm_cannot_be_reached()
    {
        // Nothing listens at the Last.fm address, so every delivery fails to connect.
        await using var host = await CreateAsync(c => c.ConfigureHttpClient(
            http => http.BaseAddress = new Uri($"http://127.0.0.1:{RemoteServerHostTests.FreePort()}/")));
        var accounts = host.Get<ILastFmAccountSessionService>();
        var scrobbler = host.Get<ILastFmScrobblingService>();
        // The fake clock moves only when Advance is called, so the listening time is exactly the
        // number of seconds each Play advances.
        var time = new FakeTimeProvider();
        var observations = new Observations();
        using var hook = new ScrobblingPlaybackHook(observations, scrobbler, host.Db, time,
            host.Get<ILogger<ScrobblingPlaybackHook>>(), accounts);

        // A 200-second track needs 100 seconds heard: 20 seconds are not enough, 100 are.
        Play("Short Listen", 20);
        Play("Long Listen", 100);

        // Delivery continues in the background. The loop polls up to 100 times, awaiting 100 ms
        // after each pass (about 10 seconds), until the outcome is neither null nor Sending.
        var status = await scrobbler.GetDeliveryStatusAsync();
        for (var i = 0; i < 100 && status.LastOutcome is null or LastFmDeliveryOutcome.Sending; i++, await Task.Delay(100))
            status = await scrobbler.GetDeliveryStatusAsync();
        // A connection that cannot be made leaves the service waiting on a retry delay with the
        // last outcome recorded as Interrupted.
        Assert.Equal((LastFmDeliveryWaiting.RetryDelay, LastFmDeliveryOutcome.Interrupted), (status.Waiting, status.LastOutcome));
        await using var check = await host.Db.CreateDbContextAsync();
        // Only the 100-second play is queued. Its album comes from the track snapshot, and its
        // duration is the 200-second snapshot length in whole seconds.
        var queued = Assert.Single(await check.PendingScrobbles.ToListAsync());
        Assert.Equal(("Long Listen", "account", "Album"), (queued.Track, queued.OwnerAccountKey, queued.Album));
        Assert.Equal(200, queued.DurationSeconds);
        Assert.Equal(1, (await accounts.GetOwnershipSummaryAsync()).CurrentAccount);

        // Raises one Started observation at position zero, then one Sample per simulated second
        // with the position and timestamp advanced, then Stopped at the final timestamp. With
        // seconds = 20 the last position is 20 s, short of the 100 s a 200-second track needs.
        void Play(string title, int seconds)
        {
            var handle = new PlaybackOccurrenceHandle(Guid.NewGuid());
            var track = new PlaybackTrackSnapshot(1, title, "Artist", "Album", null, 1, TimeSpan.FromSeconds(200));
            var at = new PlaybackObservation(PlaybackObservationKind.Started, handle, track, time.GetUtcNow(), "test", null, null,
                TimeSpan.Zero, track.Duration, AudioPlayerState.Playing, time.GetTimestamp());
            observations.Raise(at);
            for (var second = 1; second <= seconds; second++)
            {
                time.Advance(TimeSpan.FromSeconds(1));
                observations.Raise(at = at with { Kind = PlaybackObservationKind.Sample, Position = TimeSpan.FromSeconds(second), Timestamp = time.GetTimestamp() });
            }
            observations.Raise(at with { Kind = PlaybackObservationKind.Stopped, State = AudioPlayerState.Stopped, Timestamp = time.GetTimestamp() });
        }
    }

    [Fact]
    public async Task Delivery_sends_only_the_current_accounts_plays_drops_the_acknowledged_and_keeps_them_on_an_invalid_session()
    {
        // Switches the handler from accepting every play to answering with an invalid-session
        // failure.
        var invalidSession = false;
        var handler = new RecordingHandler(request =>
        {
            if (invalidSession)
                return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("<lfm status=\"failed\"><error code=\"9\">Invalid session key</error></lfm>") };
            // Last.fm echoes each play's timestamp; these plays are all accepted.
            var form = request.Content!.ReadAsStringAsync().Result.Split('&').Select(p => p.Split('=')).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p[1]);
            var stamps = form.Where(p => p.Key.StartsWith("timestamp[")).OrderBy(p => p.Key).Select(p => p.Value).ToList();
            var echoes = string.Concat(stamps.Select(t => $"<scrobble><timestamp>{t}</timestamp><ignoredMessage code=\"0\"/></scrobble>"));
            // Reports accepted equal to the number of timestamps in the request and echoes each
            // one back, so every play in the batch counts as acknowledged.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($"<lfm status=\"ok\"><scrobbles accepted=\"{stamps.Count}\" ignored=\"0\">{echoes}</scrobbles></lfm>") };
        });
        await using var host = await CreateAsync(c => c.ConfigureHttpClient(http => http.BaseAddress = new Uri("http://lastfm.test/"))
            .ConfigurePrimaryHttpMessageHandler(() => handler));
        // Two plays belong to the current account, "account". The one owned by "other" must stay
        // untouched.
        await QueueAsync(("First", "account", 100), ("Elsewhere", "other", 150), ("Second", "account", 200));
        var scrobbler = host.Get<ILastFmScrobblingService>();

        await scrobbler.FlushQueueAsync();

        // Both of the account's plays go out in a single request as indexed fields track[0] and
        // track[1], with the brackets URL-encoded.
        var sent = Assert.Single(handler.Requests).Body!;
        Assert.Contains("method=track.scrobble", sent);
        Assert.Contains("track%5B0%5D=First", sent);
        Assert.Contains("track%5B1%5D=Second", sent);
        Assert.DoesNotContain("Elsewhere", sent);
        // The one play left pending is the "Elsewhere" play owned by the other account.
        Assert.Equal(1, await scrobbler.GetPendingCountAsync());
        Assert.Equal(LastFmDeliveryOutcome.Completed, (await scrobbler.GetDeliveryStatusAsync()).LastOutcome);

        invalidSession = true;
        await QueueAsync(("Third", "account", 300));
        // The handler now returns error code 9, and the queue is flushed twice.
        await scrobbler.FlushQueueAsync();
        await scrobbler.FlushQueueAsync();

        // Only one request was added over the two flushes, so the second flush sent nothing after
        // the session was found invalid. The pending count is Elsewhere plus Third.
        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal(2, await scrobbler.GetPendingCountAsync());
        var status = await scrobbler.GetDeliveryStatusAsync();
        Assert.Equal((LastFmDeliveryWaiting.Reconnect, LastFmDeliveryOutcome.Retained), (status.Waiting, status.LastOutcome));

        // Writes pending rows straight to the database, skipping the playback hook, so the plays'
        // owners and timestamps are exactly as given.
        async Task QueueAsync(params (string Track, string Owner, long Timestamp)[] plays)
        {
            await using var db = await host.Db.CreateDbContextAsync();
            db.PendingScrobbles.AddRange(plays.Select(p => new PendingScrobble
            {
                Artist = "Artist", Track = p.Track, OwnerAccountKey = p.Owner, Timestamp = p.Timestamp, CreatedAt = DateTime.UtcNow,
            }));
            await db.SaveChangesAsync();
        }
    }
}
