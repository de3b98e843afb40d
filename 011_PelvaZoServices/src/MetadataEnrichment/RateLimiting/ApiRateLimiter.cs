using System.Collections.Concurrent;

namespace PelvaZo.Services.MetadataEnrichment.RateLimiting;

/// <summary>
/// Keeps calls to each outside API at or under its published request rate by spacing the starts
/// of calls under the same resource name; calls to different resources do not wait on each other.
/// </summary>
public sealed class ApiRateLimiter(TimeProvider? clock = null)
{
    /// <summary>Minimum time between two call starts per resource; others get one second.</summary>
    private static readonly Dictionary<string, TimeSpan> Spacing = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LastFm"] = TimeSpan.FromMilliseconds(200),
        ["Discogs"] = TimeSpan.FromSeconds(1),
        ["TheAudioDb"] = TimeSpan.FromMilliseconds(500),
        ["MusicBrainz"] = TimeSpan.FromSeconds(1),
    };

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly ConcurrentDictionary<string, Slot> _slots = new(StringComparer.OrdinalIgnoreCase);

    public async Task<T> ExecuteAsync<T>(string resource, Func<Task<T>> action, CancellationToken cancellationToken = default)
    {
        var slot = _slots.GetOrAdd(resource, _ => new Slot());
        var queued = _clock.GetTimestamp();
        await slot.Gate.WaitAsync(cancellationToken);
        try
        {
            var wait = slot.NextStart - _clock.GetUtcNow();
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, _clock, cancellationToken);
            slot.NextStart = _clock.GetUtcNow() + Spacing.GetValueOrDefault(resource, TimeSpan.FromSeconds(1));
        }
        finally
        {
            slot.Gate.Release();
        }
        var started = _clock.GetTimestamp();
        try
        {
            return await action();
        }
        finally
        {
            EnrichmentTelemetry.RecordClientCall(resource, _clock.GetElapsedTime(queued, started), _clock.GetElapsedTime(started));
        }
    }

    private sealed class Slot
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public DateTimeOffset NextStart { get; set; }
    }
}
