/*
 * Backs a diagnostics screen that shows enrichment telemetry and three background-operation rows.
 * The owner must call Refresh. Each call pulls a diagnostics snapshot into the three collections,
 * then polls the metadata-suggestion queue, the similarity warmup service and the enrichment queue
 * to rewrite rows 0, 1 and 2. Completed counts come instead from QueueDrained events, subscribed
 * in the constructor and removed in Dispose. Elapsed times are derived from polling, so they are
 * only as precise as the refresh interval.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using System.Collections.ObjectModel;

namespace PelvaZo.Presentation.ViewModels;

public partial class TechnicalsViewModel : ObservableObject, IDisposable
{
    private readonly IEnrichmentDiagnosticsService _diagnosticsService;
    private readonly IAiMetadataSuggestionQueueService _aiMetaQueue;
    private readonly ISimilarityWarmupService _warmupService;
    private readonly IEnrichmentQueueService _enrichmentQueue;

    [ObservableProperty]
    private string logFolderPath;

    public ObservableCollection<EnrichmentClientDiagnostics> ClientDiagnostics { get; } = new();
    public ObservableCollection<EnrichmentSourceDiagnostics> SourceDiagnostics { get; } = new();
    public ObservableCollection<EnrichmentRunSummary> RecentRuns { get; } = new();
    /// <summary>
    /// Row order is fixed. Each Refresh*Row method reaches its row by index 0, 1 or 2, so
    /// reordering the entries would make a row show another operation's state.
    /// </summary>
    public ObservableCollection<AiOperationRow> OperationRows { get; } = new()
    {
        new AiOperationRow { Name = "Metadata AI Suggestions" },
        new AiOperationRow { Name = "Similarity Warmup" },
        new AiOperationRow { Name = "Enrichment Queue" },
    };

    [ObservableProperty]
    private string generatedAtText = "No telemetry yet";

    // Elapsed-time tracking state
    private DateTime? _aiMetaStartedAt;
    /// <summary>
    /// Session totals grow with each drained batch and are never reset here, so they cover the view
    /// model's whole lifetime.
    /// </summary>
    private int _aiMetaSessionCompleted;
    /// <summary>
    /// Holds the title seen on the previous refresh. A change restarts the elapsed clock, so
    /// elapsed is measured per track rather than per session.
    /// </summary>
    private string _aiMetaLastTrackTitle = string.Empty;

    private DateTime? _warmupStartedAt;

    private DateTime? _enrichStartedAt;
    private int _enrichSessionCompleted;
    private string _enrichLastTrackTitle = string.Empty;

    public TechnicalsViewModel(
        IEnrichmentDiagnosticsService diagnosticsService,
        string logFolderPath,
        IAiMetadataSuggestionQueueService aiMetaQueue,
        ISimilarityWarmupService warmupService,
        IEnrichmentQueueService enrichmentQueue)
    {
        _diagnosticsService = diagnosticsService;
        LogFolderPath = logFolderPath;
        _aiMetaQueue = aiMetaQueue;
        _warmupService = warmupService;
        _enrichmentQueue = enrichmentQueue;

        _aiMetaQueue.QueueDrained += OnAiMetaQueueDrained;
        _enrichmentQueue.QueueDrained += OnEnrichmentQueueDrained;

        // AI Meta row wires up commands (it's the only row with pause/resume/force-resume)
        OperationRows[0].RestartCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(
            () => _aiMetaQueue.StartAsync(),
            () => _aiMetaQueue.RemainingCount == 0);

        // Pause and Resume are split by IsPaused, and both are disabled while the cap is
        // exhausted, which leaves Force Resume as the only enabled action then. Restart is enabled
        // only when the queue is empty.
        OperationRows[0].PauseCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(
            () => _aiMetaQueue.Pause(),
            () => !_aiMetaQueue.IsPaused && !_aiMetaQueue.IsCapExhausted);

        OperationRows[0].ResumeCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(
            () => _aiMetaQueue.Resume(),
            () => _aiMetaQueue.IsPaused && !_aiMetaQueue.IsCapExhausted);

        OperationRows[0].ForceResumeCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(
            () => _aiMetaQueue.ForceResumeCap(),
            () => _aiMetaQueue.IsCapExhausted);
    }

    /// <summary>
    /// The snapshot collections are fully replaced on each call, not merged. The row updates that
    /// follow read live service state, not the snapshot.
    /// </summary>
    public void Refresh()
    {
        var snapshot = _diagnosticsService.GetSnapshot();
        GeneratedAtText = $"Updated {snapshot.GeneratedAtUtc.ToLocalTime():g}";
        Replace(ClientDiagnostics, snapshot.Clients);
        Replace(SourceDiagnostics, snapshot.Sources);
        Replace(RecentRuns, snapshot.RecentRuns);

        RefreshAiMetaRow();
        RefreshWarmupRow();
        RefreshEnrichmentRow();
    }

    /// <summary>
    /// Removing the handlers stops the queue services from keeping this view model reachable
    /// through their events.
    /// </summary>
    public void Dispose()
    {
        _aiMetaQueue.QueueDrained -= OnAiMetaQueueDrained;
        _enrichmentQueue.QueueDrained -= OnEnrichmentQueueDrained;
    }

    private void RefreshAiMetaRow()
    {
        var row = OperationRows[0];
        var remaining = _aiMetaQueue.RemainingCount;
        var current = _aiMetaQueue.CurrentTrackTitle;

        // Track elapsed
        if (remaining == 0)
        {
            // An empty queue clears the clock and the remembered title, so the next item starts
            // timing afresh even if it has the same title.
            _aiMetaStartedAt = null;
            _aiMetaLastTrackTitle = string.Empty;
        }
        else if (!string.IsNullOrEmpty(current) && current != _aiMetaLastTrackTitle)
        {
            // Timing starts at the refresh that first sees a new title, not when the service began
            // the item. For example, with a 2 s refresh interval the shown elapsed time can lag by
            // up to 2 s.
            _aiMetaStartedAt = DateTime.Now;
            _aiMetaLastTrackTitle = current;
        }

        row.IsActive = remaining > 0 && !_aiMetaQueue.IsPaused;
        row.CurrentItem = remaining > 0 ? current : "—";
        row.ProgressText = remaining > 0 ? $"{remaining} remaining" : "—";
        row.CompletedText = _aiMetaSessionCompleted > 0 ? $"{_aiMetaSessionCompleted} done this session" : "—";
        row.ElapsedText = _aiMetaStartedAt.HasValue
            ? FormatElapsed(DateTime.Now - _aiMetaStartedAt.Value)
            : "—";
        // Restart is offered only once the queue is empty, which matches the Restart command's
        // can-execute.
        row.ShowRestartButton = remaining == 0;

        var capExhausted = _aiMetaQueue.IsCapExhausted;
        var capResumeAt = _aiMetaQueue.CapResumeAt;

        row.ShowForceResumeButton = capExhausted;
        // The cap message needs both the exhausted flag and a resume time. With no resume time,
        // the row shows Force Resume but no message.
        row.CapStatusText = capExhausted && capResumeAt.HasValue
            ? $"Token limit hit — auto-resumes {capResumeAt.Value.ToLocalTime():g}"
            : string.Empty;

        // Cap exhaustion hides both Pause and Resume, leaving Force Resume as the only visible
        // control.
        row.ShowPauseButton = !capExhausted && remaining > 0 && !_aiMetaQueue.IsPaused;
        row.ShowResumeButton = !capExhausted && _aiMetaQueue.IsPaused;

        // Status precedence runs Cap Limit, then Paused, then Running or Idle by remaining count.
        if (capExhausted)
            row.StatusLabel = "Cap Limit";
        else if (_aiMetaQueue.IsPaused)
            row.StatusLabel = "Paused";
        else
            row.StatusLabel = remaining > 0 ? "Running" : "Idle";

        // Refresh command can-execute state
        (row.PauseCommand as CommunityToolkit.Mvvm.Input.RelayCommand)?.NotifyCanExecuteChanged();
        (row.ResumeCommand as CommunityToolkit.Mvvm.Input.RelayCommand)?.NotifyCanExecuteChanged();
        (row.ForceResumeCommand as CommunityToolkit.Mvvm.Input.RelayCommand)?.NotifyCanExecuteChanged();
        (row.RestartCommand as CommunityToolkit.Mvvm.Input.AsyncRelayCommand)?.NotifyCanExecuteChanged();
    }

    private void RefreshWarmupRow()
    {
        // Unlike the queue rows, warmup timing spans the whole run. It starts at the first refresh
        // that sees IsRunning, keeps running through pauses, and clears once the service stops.
        var row = OperationRows[1];

        // Track elapsed
        if (_warmupService.IsRunning && _warmupStartedAt is null)
            _warmupStartedAt = DateTime.Now;
        else if (!_warmupService.IsRunning && _warmupStartedAt is not null)
            _warmupStartedAt = null;

        row.IsActive = _warmupService.IsRunning && !_warmupService.IsPaused;
        row.StatusLabel = _warmupService.IsRunning
            ? (_warmupService.IsPaused ? "Paused" : "Running")
            : "Idle";
        row.CurrentItem = "—"; // Warmup has no single track
        // Progress appears only once SeedsTotal is known. N0 adds group separators, so 1234 of
        // 5000 seeds shows as "1,234/5,000" in an English culture.
        row.ProgressText = _warmupService.SeedsTotal > 0
            ? $"{_warmupService.SeedsProcessed:N0}/{_warmupService.SeedsTotal:N0} seeds · {_warmupService.PairsCompleted:N0} pairs"
            : "—";
        row.CompletedText = _warmupService.PairsCompleted > 0
            ? $"{_warmupService.PairsCompleted:N0} similarity pairs computed"
            : "—";
        row.ElapsedText = _warmupStartedAt.HasValue
            ? FormatElapsed(DateTime.Now - _warmupStartedAt.Value)
            : "—";
    }

    private void RefreshEnrichmentRow()
    {
        var row = OperationRows[2];
        var remaining = _enrichmentQueue.RemainingCount;
        var current = _enrichmentQueue.CurrentTrackTitle;

        // Track elapsed
        if (remaining == 0)
        {
            _enrichStartedAt = null;
            _enrichLastTrackTitle = string.Empty;
        }
        else if (!string.IsNullOrEmpty(current) && current != _enrichLastTrackTitle)
        {
            _enrichStartedAt = DateTime.Now;
            _enrichLastTrackTitle = current;
        }

        row.IsActive = remaining > 0 && !_enrichmentQueue.IsPaused;
        // Paused outranks the item count. This queue has no cap state, so no Cap Limit label or
        // force-resume button is set here.
        row.StatusLabel = _enrichmentQueue.IsPaused ? "Paused" : (remaining > 0 ? "Running" : "Idle");
        row.CurrentItem = remaining > 0 ? current : "—";
        row.ProgressText = remaining > 0 ? $"{remaining} remaining" : "—";
        row.CompletedText = _enrichSessionCompleted > 0 ? $"{_enrichSessionCompleted} done this session" : "—";
        row.ElapsedText = _enrichStartedAt.HasValue
            ? FormatElapsed(DateTime.Now - _enrichStartedAt.Value)
            : "—";
    }

    /// <summary>
    /// Each drained batch adds its reported count; for example, drains of 5 and then 3 show "8 done
    /// this session".
    /// </summary>
    private void OnAiMetaQueueDrained(int count) => _aiMetaSessionCompleted += count;
    private void OnEnrichmentQueueDrained(int count) => _enrichSessionCompleted += count;

    /// <summary>
    /// Formats elapsed time:
    ///   &lt;60s       → "Xs"
    ///   &lt;1h        → "Xm 05s"
    ///   ≥1h        → "2h 05m 30s"
    /// </summary>
    private static string FormatElapsed(TimeSpan t)
    {
        // Hours come from the truncated TotalHours, so days fold into hours. For example, 3725 s
        // gives a TotalHours of 1.03 and prints "1h 02m 05s", while 65 s prints "1m 05s".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:D2}m {t.Seconds:D2}s";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds:D2}s";
        // Fractional seconds are dropped, so 59.9 s shows "59s".
        return $"{t.Seconds}s";
    }

    /// <summary>
    /// Clearing and then adding raises a reset plus one add notification per item, rather than a
    /// minimal diff.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }
}
