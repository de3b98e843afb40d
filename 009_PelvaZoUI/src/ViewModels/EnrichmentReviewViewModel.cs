/*
 * Drives a one-at-a-time review of pending metadata enrichments, with CurrentIndex selecting the
 * item on screen. Each index change rebuilds the per-field advice and approval rows and raises
 * notifications for the properties derived from the current item. The accept and reject commands
 * call the enrichment service and record handled ids in a shared set. They then move to the next
 * unhandled item, wrapping back to earlier ones, or raise ReviewCompleted when none are left. The
 * same set drives the reviewed and remaining counts and blocks a second action on one item.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

public partial class EnrichmentReviewViewModel : ObservableObject
{
    private const string AlreadyReviewedMessage = "This item has already been reviewed.";

    private readonly IReadOnlyList<PendingEnrichmentDto> _pending;
    private readonly IMetadataEnrichmentService _enrichmentService;
    private readonly IEnrichmentReviewAssistanceService _reviewAssistanceService;
    /// <summary>
    /// Ids accepted, rejected or reported as handled elsewhere during this session; never cleared,
    /// so counts, batch filtering and navigation all read from it.
    /// </summary>
    private readonly HashSet<int> _actionedIds = new();

    [ObservableProperty] private int currentIndex;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool writeToFile;
    [ObservableProperty] private string reviewConflictSummary = string.Empty;
    [ObservableProperty] private string reviewSuggestedAction = string.Empty;
    /// <summary>
    /// Case-insensitive lookup of advice for the current item only, replaced wholesale by
    /// BuildReviewAdvice on each index change.
    /// </summary>
    private IReadOnlyDictionary<string, EnrichmentFieldAdvice> _fieldAdviceByName =
        new Dictionary<string, EnrichmentFieldAdvice>(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<FieldApprovalItem> FieldApprovals { get; } = [];

    public EnrichmentReviewViewModel(
        IReadOnlyList<PendingEnrichmentDto> pending,
        IMetadataEnrichmentService enrichmentService,
        IEnrichmentReviewAssistanceService reviewAssistanceService,
        bool defaultWriteToFile = false)
    {
        _pending = pending;
        _enrichmentService = enrichmentService;
        _reviewAssistanceService = reviewAssistanceService;
        // Assigns the backing field directly, so no change notification fires during construction.
        writeToFile = defaultWriteToFile;

        // CurrentIndex starts at 0 without a change, so the first item's rows are built here; with
        // an empty list Current stays null and every command returns early.
        if (_pending.Count > 0)
        {
            BuildReviewAdvice();
            BuildFieldApprovals();
        }
    }

    public int TotalCount => _pending.Count;
    public int ReviewedCount => _actionedIds.Count;
    public int RemainingCount => TotalCount - ReviewedCount;

    /// <summary>
    /// One-based for display: index 0 shows 1, and an empty list shows 0.
    /// </summary>
    public int DisplayCurrentIndex => _pending.Count == 0 ? 0 : CurrentIndex + 1;

    public int CurrentSourceBatchCount
    {
        get
        {
            if (Current is null)
                return 0;

            // Counts other unhandled items for the same track from the same source, ignoring case
            // and excluding the current one; e.g. three items from one source for a track, one
            // already accepted, gives 1.
            return _pending.Count(item =>
                item.EnrichmentId != Current.EnrichmentId &&
                item.TrackId == Current.TrackId &&
                string.Equals(item.Source, Current.Source, StringComparison.OrdinalIgnoreCase) &&
                !_actionedIds.Contains(item.EnrichmentId));
        }
    }

    public bool HasCurrentSourceBatch => CurrentSourceBatchCount > 0;

    /// <summary>
    /// Null when the list is empty or the index runs past the end.
    /// </summary>
    public PendingEnrichmentDto? Current =>
        CurrentIndex < _pending.Count ? _pending[CurrentIndex] : null;

    public string CurrentTrackContext
    {
        get
        {
            if (Current is null)
                return string.Empty;

            var parts = new[] { Current.TrackArtist, Current.TrackAlbum }
                .Where(value => !string.IsNullOrWhiteSpace(value));
            // Blank parts are dropped, so an artist with no album shows the artist alone without a
            // separator.
            return string.Join(" • ", parts);
        }
    }

    public string CurrentTrackFilePath => Current?.TrackFilePath ?? string.Empty;

    public bool HasPrevious => CurrentIndex > 0;
    public bool HasNext => CurrentIndex < _pending.Count - 1;

    /// <summary>
    /// Re-evaluated on each read; Except also collapses duplicate ids.
    /// </summary>
    public IEnumerable<int> UnactionedIds =>
        _pending.Select(p => p.EnrichmentId).Except(_actionedIds);

    public event EventHandler? ReviewCompleted;

    /// <summary>
    /// Advice must be built before the rows, because BuildFieldApprovals reads _fieldAdviceByName;
    /// the computed properties raise no notifications of their own, so they are raised here.
    /// </summary>
    partial void OnCurrentIndexChanged(int value)
    {
        BuildReviewAdvice();
        BuildFieldApprovals();
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(CurrentTrackContext));
        OnPropertyChanged(nameof(CurrentTrackFilePath));
        OnPropertyChanged(nameof(DisplayCurrentIndex));
        OnPropertyChanged(nameof(CurrentSourceBatchCount));
        OnPropertyChanged(nameof(HasCurrentSourceBatch));
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(HasNext));
    }

    private void BuildFieldApprovals()
    {
        FieldApprovals.Clear();
        if (Current is null)
            return;

        var rows = EnrichmentFieldSelection.BuildRows(Current.ProposedData, Current.CurrentSnapshot);
        foreach (var row in rows)
        {
            var advice = GetFieldAdvice(row.Name);
            FieldApprovals.Add(new FieldApprovalItem
            {
                Field = row.Field,
                FieldName = row.Name,
                CurrentValue = row.CurrentValue,
                ProposedValue = row.ProposedValue,
                HasChange = row.HasChange,
                RecommendationLabel = advice?.RecommendationLabel ?? string.Empty,
                RecommendationReason = row.Note ?? advice?.RecommendationReason ?? string.Empty,
                RequiresCarefulReview = advice?.RequiresCarefulReview ?? false,
                PreferOtherSource = advice?.PreferOtherSource ?? false,
                IsApproved = row.IsSelectedByDefault
            });
        }
    }

    private void BuildReviewAdvice()
    {
        if (Current is null)
        {
            ReviewConflictSummary = string.Empty;
            ReviewSuggestedAction = string.Empty;
            return;
        }

        // The whole pending list is passed along with the current item, not just the current item.
        var advice = _reviewAssistanceService.BuildAdvice(Current, _pending);
        ReviewConflictSummary = advice.ConflictSummary ?? string.Empty;
        ReviewSuggestedAction = advice.SuggestedAction;
        // Null field advice yields an empty lookup; duplicate field names, compared ignoring case,
        // keep the first entry.
        _fieldAdviceByName = (advice.FieldAdvice ?? Array.Empty<EnrichmentFieldAdvice>())
            .GroupBy(x => x.FieldName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
    }

    private EnrichmentFieldAdvice? GetFieldAdvice(string fieldName)
        => _fieldAdviceByName.TryGetValue(fieldName, out var advice) ? advice : null;

    [RelayCommand]
    private async Task AcceptAllAsync(CancellationToken ct = default)
    {
        if (Current is null) return;

        // Captured so the id recorded after the await is the one that was acted on.
        var item = Current;
        if (_actionedIds.Contains(item.EnrichmentId))
        {
            StatusMessage = AlreadyReviewedMessage;
            return;
        }

        IsBusy = true;
        try
        {
            await _enrichmentService.ApplyApprovedEnrichmentAsync(item.EnrichmentId, WriteToFile, ct);
            // Recorded only after the service call returns; on an exception the item stays
            // unhandled and can be retried.
            _actionedIds.Add(item.EnrichmentId);
            StatusMessage = $"Accepted {item.KindLabel.ToLowerInvariant()}.";
            await AdvanceOrCompleteAsync(ct);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error applying enrichment: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RejectAllAsync(CancellationToken ct = default)
    {
        if (Current is null) return;

        var item = Current;
        if (_actionedIds.Contains(item.EnrichmentId))
        {
            StatusMessage = AlreadyReviewedMessage;
            return;
        }

        IsBusy = true;
        try
        {
            await _enrichmentService.RejectEnrichmentAsync(item.EnrichmentId, "User rejected", ct);
            _actionedIds.Add(item.EnrichmentId);
            StatusMessage = $"Rejected {item.KindLabel.ToLowerInvariant()}.";
            await AdvanceOrCompleteAsync(ct);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error rejecting: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AcceptSelectedAsync(CancellationToken ct = default)
    {
        if (Current is null) return;

        var item = Current;
        if (_actionedIds.Contains(item.EnrichmentId))
        {
            StatusMessage = AlreadyReviewedMessage;
            return;
        }

        // With no approved changed field, the whole item is rejected instead.
        if (!FieldApprovals.Any(f => f.IsApproved && f.HasChange))
        {
            await RejectAllAsync(ct);
            return;
        }

        // Unchanged fields are left out even when ticked.
        var selected = FieldApprovals
            .Where(f => f.IsApproved && f.HasChange)
            .Select(f => f.Field)
            .ToHashSet();

        IsBusy = true;
        try
        {
            var applied = await _enrichmentService.ApplyApprovedEnrichmentFieldsAsync(
                item.EnrichmentId, selected, WriteToFile, ct);

            // Marked handled even when the service reports nothing applied, so it is not offered
            // again.
            _actionedIds.Add(item.EnrichmentId);

            if (!applied)
            {
                await ReportHandledElsewhereAsync(item, ct);
                return;
            }

            StatusMessage = $"Accepted selected fields from {item.KindLabel.ToLowerInvariant()}.";
            await AdvanceOrCompleteAsync(ct);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error applying enrichment: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AcceptSourceBatchAsync(CancellationToken ct = default)
    {
        if (Current is null) return;

        IsBusy = true;
        try
        {
            // Includes the current item when it is still unhandled.
            var sourceBatch = _pending
                .Where(item =>
                    item.TrackId == Current.TrackId &&
                    string.Equals(item.Source, Current.Source, StringComparison.OrdinalIgnoreCase) &&
                    !_actionedIds.Contains(item.EnrichmentId))
                .Select(item => item.EnrichmentId)
                .ToList();

            // Applied one at a time; if one call throws, earlier ids stay recorded and the rest
            // remain pending.
            foreach (var enrichmentId in sourceBatch)
            {
                await _enrichmentService.ApplyApprovedEnrichmentAsync(enrichmentId, WriteToFile, ct);
                _actionedIds.Add(enrichmentId);
            }

            // Current still refers to the batch's item here because the index moves only in
            // AdvanceOrCompleteAsync.
            StatusMessage = $"Accepted {sourceBatch.Count} item(s) from {Current.Source}.";
            await AdvanceOrCompleteAsync(ct);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error applying source batch: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Skip()
    {
        // Leaves the item unhandled; on the last item it ends the review even if earlier items are
        // still pending.
        if (HasNext)
            CurrentIndex++;
        else
            ReviewCompleted?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Previous()
    {
        if (HasPrevious)
            CurrentIndex--;
    }

    [RelayCommand]
    private void Next()
    {
        if (HasNext)
            CurrentIndex++;
    }

    private async Task ReportHandledElsewhereAsync(PendingEnrichmentDto item, CancellationToken ct)
    {
        var title = $"\"{item.TrackTitle}\" was already handled elsewhere. Nothing was changed.";
        // If anything else is unhandled, moves on; otherwise it stays on this item and only
        // refreshes the counts, so ReviewCompleted is not raised until Skip.
        if (_pending.Any(other => !_actionedIds.Contains(other.EnrichmentId)))
        {
            StatusMessage = title;
            await AdvanceOrCompleteAsync(ct);
            return;
        }

        StatusMessage = $"{title} Select Skip to continue.";
        OnPropertyChanged(nameof(ReviewedCount));
        OnPropertyChanged(nameof(RemainingCount));
        OnPropertyChanged(nameof(CurrentSourceBatchCount));
        OnPropertyChanged(nameof(HasCurrentSourceBatch));
    }

    private async Task AdvanceOrCompleteAsync(CancellationToken ct)
    {
        // Refreshed first, so the counts reflect the newly recorded id whichever branch follows.
        OnPropertyChanged(nameof(ReviewedCount));
        OnPropertyChanged(nameof(RemainingCount));
        OnPropertyChanged(nameof(CurrentSourceBatchCount));
        OnPropertyChanged(nameof(HasCurrentSourceBatch));

        // Scans forward from the next index, then wraps to the start; e.g. 5 items at index 3
        // checks 4, 0, 1, 2, 3 and takes the first unhandled one, or -1 if all are handled.
        var nextIndex = Enumerable.Range(CurrentIndex + 1, Math.Max(0, _pending.Count - (CurrentIndex + 1)))
            .Concat(Enumerable.Range(0, Math.Min(CurrentIndex + 1, _pending.Count)))
            .FirstOrDefault(index => !_actionedIds.Contains(_pending[index].EnrichmentId), -1);

        if (nextIndex >= 0)
        {
            // Setting the property runs OnCurrentIndexChanged, which rebuilds the rows for the new
            // item.
            CurrentIndex = nextIndex;
        }
        else
        {
            // Raised through the WPF dispatcher so handlers run on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ReviewCompleted?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
