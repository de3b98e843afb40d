using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Maintenance;

/// <summary>
/// Keeps the AI suggestion queue inside the processing window set on UserPreferences. In
/// "continuous" mode the window is always open; in "windowed" (or "after-hours") mode it runs from
/// AiProcessingWindowStart to AiProcessingWindowEnd, local time, across midnight when the end is
/// earlier. Leaving the window pauses the queue for the schedule, entering it resumes it.
/// </summary>
public sealed class AiBatchSchedulerService(
    IDbContextFactory<PelvaZoDbContext> factory,
    IAiMetadataSuggestionQueueService queue,
    ILogger<AiBatchSchedulerService> logger,
    TimeProvider? clock = null) : IAiBatchSchedulerService
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private Task? _loop;
    private bool? _inWindow;

    public bool IsInProcessingWindow => _inWindow ?? true;
    public event Action<bool>? WindowStateChanged;
    public Task Completion => _loop ?? Task.CompletedTask;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await RefreshAsync(cancellationToken);
        lock (_sync) _loop ??= Task.Run(() => RunAsync(cancellationToken), cancellationToken);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), _clock);
        while (await timer.WaitForNextTickAsync(ct))
        {
            try { await RefreshAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { logger.LogError(ex, "AI processing window check failed"); }
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _refresh.WaitAsync(cancellationToken);
        try
        {
            await using var db = await factory.CreateDbContextAsync(cancellationToken);
            var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
            var inWindow = prefs is null || InWindow(prefs.AiProcessingScheduleMode, prefs.AiProcessingWindowStart,
                prefs.AiProcessingWindowEnd, TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), _clock.LocalTimeZone).DateTime));
            if (_inWindow == inWindow) return;
            _inWindow = inWindow;
            if (inWindow) queue.ResumeForSchedule(); else queue.PauseForSchedule();
            WindowStateChanged?.Invoke(inWindow);
        }
        finally { _refresh.Release(); }
    }

    internal static bool InWindow(string mode, string start, string end, TimeOnly now)
    {
        if (mode is not ("windowed" or "after-hours")) return true;
        // An unreadable bound leaves the window open rather than stopping AI work for good.
        if (!TimeOnly.TryParse(start, out var from) || !TimeOnly.TryParse(end, out var to)) return true;
        return now.IsBetween(from, to);
    }
}
