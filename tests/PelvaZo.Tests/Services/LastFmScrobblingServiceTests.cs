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
using PelvaZo.Tests.RemoteServer;

namespace PelvaZo.Tests.Services;

public sealed class LastFmScrobblingServiceTests
{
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
        public event EventHandler<PlaybackObservation>? Observation;
        public void Sample() { }
        public void Raise(PlaybackObservation observation) => Observation?.Invoke(this, observation);
    }

    [Fact]
    public async Task A_play_heard_long_enough_is_queued_for_the_verified_account_and_stays_queued_while_Last_fm_cannot_be_reached()
    {
        var credentials = new Credentials();
        // Nothing listens at the Last.fm address, so every delivery fails to connect.
        await using var host = await ServicesHost.CreateAsync(s =>
        {
            s.AddSingleton<IApiCredentialProvider>(credentials).AddSingleton<ApiRateLimiter>()
                .AddSingleton<ILastFmAccountSessionService, LastFmAccountSessionService>()
                .AddSingleton<ILastFmScrobblingService, LastFmScrobblingService>()
                .AddHttpClient("LastFmScrobbling", c => c.BaseAddress = new Uri($"http://127.0.0.1:{RemoteServerHostTests.FreePort()}/"));
        });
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
        var accounts = host.Get<ILastFmAccountSessionService>();
        await accounts.InitializeAsync();
        var scrobbler = host.Get<ILastFmScrobblingService>();
        var time = new FakeTimeProvider();
        var observations = new Observations();
        using var hook = new ScrobblingPlaybackHook(observations, scrobbler, host.Db, time,
            host.Get<ILogger<ScrobblingPlaybackHook>>(), accounts);

        // A 200-second track needs 100 seconds heard: 20 seconds are not enough, 100 are.
        Play("Short Listen", 20);
        Play("Long Listen", 100);

        var status = await scrobbler.GetDeliveryStatusAsync();
        for (var i = 0; i < 100 && status.LastOutcome is null or LastFmDeliveryOutcome.Sending; i++, await Task.Delay(100))
            status = await scrobbler.GetDeliveryStatusAsync();
        Assert.Equal((LastFmDeliveryWaiting.RetryDelay, LastFmDeliveryOutcome.Interrupted), (status.Waiting, status.LastOutcome));
        await using var check = await host.Db.CreateDbContextAsync();
        var queued = Assert.Single(await check.PendingScrobbles.ToListAsync());
        Assert.Equal(("Long Listen", "account", "Album"), (queued.Track, queued.OwnerAccountKey, queued.Album));
        Assert.Equal(200, queued.DurationSeconds);
        Assert.Equal(1, (await accounts.GetOwnershipSummaryAsync()).CurrentAccount);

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
}
