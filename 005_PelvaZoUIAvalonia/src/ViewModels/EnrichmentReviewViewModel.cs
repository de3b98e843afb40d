/*
 * Steps a reviewer through a fixed list of pending metadata enrichments, one item at a time. For
 * each item the reviewer can accept all proposed fields, accept a chosen subset, reject it, or
 * accept every open item that shares its track and source. Changing CurrentIndex rebuilds the
 * assistance advice, then the per-field approval rows that read that advice, then raises
 * notifications for every display property derived from the current item. Each accept or reject
 * calls the enrichment service and records the item's id in a set of actioned ids.
 * AdvanceOrCompleteAsync then moves to the next unactioned item, wrapping to the start, and raises
 * ReviewCompleted on the UI thread when it finds none.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class EnrichmentReviewViewModel : ObservableObject
{
    /// <summary>
    /// Shown when an accept or reject targets an item whose id is already in _actionedIds.
    /// </summary>
    private const string AlreadyReviewedMessage = "This item has already been reviewed.";

    private readonly IMetadataEnrichmentService _enrichmentService;
    private readonly IEnrichmentReviewAssistanceService _reviewAssistanceService;
    /// <summary>
    /// Items are never removed from this list, so indices stay stable and progress is tracked only
    /// through _actionedIds.
    /// </summary>
    private readonly IReadOnlyList<PendingEnrichmentDto> _pending;
    /// <summary>
    /// Holds the ids accepted, rejected or reported as handled elsewhere during this session. It
    /// feeds ReviewedCount, the already-reviewed guards, the source-batch count and the search for
    /// the next item.
    /// </summary>
    private readonly HashSet<int> _actionedIds = [];

    /// <summary>
    /// Setting this through the generated property runs OnCurrentIndexChanged. Previous, Next and
    /// Skip keep it inside the list.
    /// </summary>
    [ObservableProperty] private int currentIndex;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool writeToFile;
    [ObservableProperty] private string reviewConflictSummary = string.Empty;
    [ObservableProperty] private string reviewSuggestedAction = string.Empty;
    /// <summary>
    /// Per-field advice for the current item, keyed by field name ignoring case. BuildReviewAdvice
    /// replaces it on every navigation, and BuildFieldApprovals reads it.
    /// </summary>
    private IReadOnlyDictionary<string, EnrichmentFieldAdvice> _fieldAdviceByName =
        new Dictionary<string, EnrichmentFieldAdvice>(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<FieldApprovalItem> FieldApprovals { get; } = new();

    public int TotalCount => _pending.Count;
    public int ReviewedCount => _actionedIds.Count;
    public int RemainingCount => TotalCount - ReviewedCount;
    /// <summary>
    /// One-based for display, and 0 for an empty queue rather than 1.
    /// </summary>
    public int DisplayCurrentIndex => _pending.Count == 0 ? 0 : CurrentIndex + 1;
    /// <summary>
    /// Null when the list is empty, so every Current-based display property falls back to an empty
    /// string.
    /// </summary>
    public PendingEnrichmentDto? Current => CurrentIndex < _pending.Count ? _pending[CurrentIndex] : null;
    public bool HasPrevious => CurrentIndex > 0;
    public bool HasNext => CurrentIndex < _pending.Count - 1;
    public bool HasCurrentTrackContext => !string.IsNullOrWhiteSpace(CurrentTrackContext);
    public bool HasCurrentTrackFilePath => !string.IsNullOrWhiteSpace(CurrentTrackFilePath);
    public bool HasCurrentOriginDetail => !string.IsNullOrWhiteSpace(CurrentOriginDetail);
    public bool HasCurrentExplanationText => !string.IsNullOrWhiteSpace(CurrentExplanationText);
    public bool HasReviewConflictSummary => !string.IsNullOrWhiteSpace(ReviewConflictSummary);
    public bool HasReviewSuggestedAction => !string.IsNullOrWhiteSpace(ReviewSuggestedAction);
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool CanApplyActions => !IsBusy;

    public string CurrentTrackContext
    {
        get
        {
            if (Current is null)
            {
                return string.Empty;
            }

            // Drops blank values before joining: artist "A" with a blank album gives "A", and both
            // present gives "A • B".
            var parts = new[] { Current.TrackArtist, Current.TrackAlbum }
                .Where(static value => !string.IsNullOrWhiteSpace(value));

            return string.Join(" • ", parts);
        }
    }

    public string CurrentTrackFilePath => Current?.TrackFilePath ?? string.Empty;

    public string CurrentKindDisplay => Current is null
        ? string.Empty
        : $"Type: {Current.KindLabel}";

    public string CurrentOriginDetail => Current?.OriginDetail ?? string.Empty;

    public string CurrentExplanationText => Current?.ExplanationText ?? string.Empty;

    public string CurrentFetchedAtDisplay => Current is null
        ? string.Empty
        : $"Fetched: {Current.FetchedAt.ToLocalTime():g}";

    public string PendingCountDisplay => $"{TotalCount:N0} item(s) pending";

    /// <summary>
    /// Counts other open items for the same track and the same source, ignoring case in the source
    /// and excluding the current item. With three open items from one source on one track, this
    /// gives 2. The value is computed on each read, so views only see it change when it is
    /// notified.
    /// </summary>
    public int CurrentSourceBatchCount =>
        Current is null
            ? 0
            : _pending.Count(item =>
                item.EnrichmentId != Current.EnrichmentId &&
                item.TrackId == Current.TrackId &&
                string.Equals(item.Source, Current.Source, StringComparison.OrdinalIgnoreCase) &&
                !_actionedIds.Contains(item.EnrichmentId));

    public bool HasCurrentSourceBatch => CurrentSourceBatchCount > 0;

    public event System.EventHandler? ReviewCompleted;

    public EnrichmentReviewViewModel(
        IReadOnlyList<PendingEnrichmentDto> pending,
        IMetadataEnrichmentService enrichmentService,
        IEnrichmentReviewAssistanceService reviewAssistanceService,
        bool defaultWriteToFile = false)
    {
        _pending = pending;
        _enrichmentService = enrichmentService;
        _reviewAssistanceService = reviewAssistanceService;
        WriteToFile = defaultWriteToFile;

        // CurrentIndex starts at 0 without going through its setter, so OnCurrentIndexChanged does
        // not run and the first item is built here. Advice must come before rows because the rows
        // look up _fieldAdviceByName. With an empty queue, the rows and advice strings stay empty.
        if (_pending.Count > 0)
        {
            BuildReviewAdvice();
            BuildFieldApprovals();
        }
    }

    /// <summary>
    /// Advice is rebuilt before the rows because BuildFieldApprovals reads it, and notifications
    /// come last so bound views see the rebuilt state.
    /// </summary>
    partial void OnCurrentIndexChanged(int value)
    {
        BuildReviewAdvice();
        BuildFieldApprovals();
        NotifyCurrentStateChanged();
    }

    /// <summary>
    /// The Has* flags are computed, so each backing property's change hook raises the matching
    /// flag's notification by hand.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatusMessage));

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanApplyActions));

    partial void OnReviewConflictSummaryChanged(string value) => OnPropertyChanged(nameof(HasReviewConflictSummary));

    partial void OnReviewSuggestedActionChanged(string value) => OnPropertyChanged(nameof(HasReviewSuggestedAction));

    /// <summary>
    /// Covers every property derived from Current, which the generated CurrentIndex notification
    /// does not refresh. ReviewedCount and RemainingCount are raised separately when ids are
    /// actioned.
    /// </summary>
    private void NotifyCurrentStateChanged()
    {
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(DisplayCurrentIndex));
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(HasNext));
        OnPropertyChanged(nameof(CurrentTrackContext));
        OnPropertyChanged(nameof(HasCurrentTrackContext));
        OnPropertyChanged(nameof(CurrentTrackFilePath));
        OnPropertyChanged(nameof(HasCurrentTrackFilePath));
        OnPropertyChanged(nameof(CurrentKindDisplay));
        OnPropertyChanged(nameof(CurrentOriginDetail));
        OnPropertyChanged(nameof(HasCurrentOriginDetail));
        OnPropertyChanged(nameof(CurrentExplanationText));
        OnPropertyChanged(nameof(HasCurrentExplanationText));
        OnPropertyChanged(nameof(CurrentFetchedAtDisplay));
        OnPropertyChanged(nameof(CurrentSourceBatchCount));
        OnPropertyChanged(nameof(HasCurrentSourceBatch));
    }

    /// <summary>
    /// Clears and refills the shared collection in place, so bound lists keep the same instance.
    /// </summary>
    private void BuildFieldApprovals()
    {
        FieldApprovals.Clear();

        if (Current is null)
        {
            return;
        }

        var proposed = Current.ProposedData;
        var current = Current.CurrentSnapshot;

        foreach (var row in EnrichmentFieldSelection.BuildRows(proposed, current, null))
        {
            var advice = GetFieldAdvice(row.Name);

            // The row's own note takes priority over the advice reason. The default tick comes
            // from the row, not from the advice.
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

        // Advice is built against the whole pending list, including items already actioned.
        var advice = _reviewAssistanceService.BuildAdvice(Current, _pending);
        ReviewConflictSummary = advice.ConflictSummary ?? string.Empty;
        ReviewSuggestedAction = advice.SuggestedAction;
        // Groups by name ignoring case and keeps the first entry of each group, so duplicate field
        // names do not make ToDictionary throw. A null FieldAdvice list gives an empty map.
        _fieldAdviceByName = (advice.FieldAdvice ?? [])
            .GroupBy(static item => item.FieldName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when no advice exists for the field; the row builder then falls back to empty
    /// strings and false.
    /// </summary>
    private EnrichmentFieldAdvice? GetFieldAdvice(string fieldName) =>
        _fieldAdviceByName.TryGetValue(fieldName, out var advice) ? advice : null;

    [RelayCommand]
    private async Task AcceptAll(CancellationToken ct = default)
    {
        if (Current is not { } item)
            return;

        if (_actionedIds.Contains(item.EnrichmentId))
        {
            StatusMessage = AlreadyReviewedMessage;
            return;
        }

        IsBusy = true;
        try
        {
            // The id is recorded only after the service call returns, so an exception leaves the
            // item open, shows the error and does not advance.
            await _enrichmentService.ApplyApprovedEnrichmentAsync(item.EnrichmentId, WriteToFile, ct);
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
    private async Task RejectAll(CancellationToken ct = default)
    {
        if (Current is not { } item)
            return;

        if (_actionedIds.Contains(item.EnrichmentId))
        {
            StatusMessage = AlreadyReviewedMessage;
            return;
        }

        IsBusy = true;
        try
        {
            // The same fixed reason text is sent for every rejection made from this view.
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
    private async Task AcceptSelected(CancellationToken ct = default)
    {
        if (Current is not { } item)
            return;

        if (_actionedIds.Contains(item.EnrichmentId))
        {
            StatusMessage = AlreadyReviewedMessage;
            return;
        }

        // Keeps only rows that are ticked and actually differ, so ticking only unchanged fields
        // counts as approving nothing.
        var approvedFields = FieldApprovals
            .Where(f => f.IsApproved && f.HasChange)
            .Select(f => f.Field)
            .ToHashSet();

        // RejectAll runs its own already-reviewed check and sets IsBusy itself, outside this
        // method's busy block.
        if (approvedFields.Count == 0)
        {
            // Nothing approved — treat as reject
            await RejectAll(ct);
            return;
        }

        IsBusy = true;
        try
        {
            var wasApplied = await _enrichmentService.ApplyApprovedEnrichmentFieldsAsync(
                item.EnrichmentId, approvedFields, WriteToFile, ct);

            // Mark it actioned either way; if it was handled outside normal review,
            // this keeps the queue moving.
            _actionedIds.Add(item.EnrichmentId);

            // A false result means the service did not apply the fields. The item is already
            // marked, so ReportHandledElsewhereAsync only needs to decide whether to move on.
            if (!wasApplied)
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

    /// <summary>
    /// There is no already-reviewed guard here, because the filter skips actioned ids. The current
    /// item is included if it is still open. If nothing matches, the status reports 0 items and
    /// still advances.
    /// </summary>
    [RelayCommand]
    private async Task AcceptSourceBatch(CancellationToken ct = default)
    {
        if (Current is not { } item)
            return;

        IsBusy = true;
        try
        {
            var sourceBatch = _pending
                .Where(candidate =>
                    candidate.TrackId == item.TrackId &&
                    string.Equals(candidate.Source, item.Source, StringComparison.OrdinalIgnoreCase) &&
                    !_actionedIds.Contains(candidate.EnrichmentId))
                .Select(candidate => candidate.EnrichmentId)
                .ToList();

            // Items are applied one at a time, and each id is marked right after its own call. A
            // failure partway leaves the earlier items actioned and the later ones open, and the
            // catch does not advance.
            foreach (var enrichmentId in sourceBatch)
            {
                await _enrichmentService.ApplyApprovedEnrichmentAsync(enrichmentId, WriteToFile, ct);
                _actionedIds.Add(enrichmentId);
            }

            StatusMessage = $"Accepted {sourceBatch.Count} item(s) from {item.Source}.";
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

    /// <summary>
    /// On the last index this ends the review even if earlier items are still open. Next does
    /// nothing in that position.
    /// </summary>
    [RelayCommand]
    private void Skip()
    {
        if (HasNext)
            CurrentIndex++;
        else
            ReviewCompleted?.Invoke(this, System.EventArgs.Empty);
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

    /// <summary>
    /// Surfaces an enrichment that was approved or rejected outside normal review
    /// and was therefore not applied now.
    /// Nothing was changed as a result of this action.
    /// </summary>
    private async Task ReportHandledElsewhereAsync(PendingEnrichmentDto item, CancellationToken ct)
    {
        var handledMessage = $"\"{item.TrackTitle}\" was already handled elsewhere. Nothing was changed.";

        // The current item is already in _actionedIds, so this only checks whether any other item
        // is still open.
        if (_pending.Any(other => !_actionedIds.Contains(other.EnrichmentId)))
        {
            StatusMessage = handledMessage;
            await AdvanceOrCompleteAsync(ct);
            return;
        }

        // When nothing else is open, ReviewCompleted is not raised. The view stays on this item,
        // refreshes the counts and batch flags, and leaves finishing to Skip.
        StatusMessage = $"{handledMessage} Select Skip to continue.";
        OnPropertyChanged(nameof(ReviewedCount));
        OnPropertyChanged(nameof(RemainingCount));
        OnPropertyChanged(nameof(CurrentSourceBatchCount));
        OnPropertyChanged(nameof(HasCurrentSourceBatch));
    }

    private async Task AdvanceOrCompleteAsync(CancellationToken ct)
    {
        OnPropertyChanged(nameof(ReviewedCount));
        OnPropertyChanged(nameof(RemainingCount));

        // Searches the indices after the current one, then wraps from 0 through the current one,
        // and takes the first whose id is unactioned, or -1 if none is. For example, with 5 items,
        // CurrentIndex 3 and only items 1 and 4 open, the order is 4, 0, 1, 2, 3, so it picks 4.
        // Math.Max and Math.Min keep both range counts from going negative.
        var nextUnreviewedIndex = Enumerable
            .Range(CurrentIndex + 1, Math.Max(0, _pending.Count - (CurrentIndex + 1)))
            .Concat(Enumerable.Range(0, Math.Min(CurrentIndex + 1, _pending.Count)))
            .FirstOrDefault(index => !_actionedIds.Contains(_pending[index].EnrichmentId), -1);

        if (nextUnreviewedIndex >= 0)
        {
            // Going through the property setter triggers the advice, row and notification rebuild
            // in OnCurrentIndexChanged.
            CurrentIndex = nextUnreviewedIndex;
            return;
        }

        // Raised through Avalonia's UI dispatcher so that handlers run on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() => { ReviewCompleted?.Invoke(this, System.EventArgs.Empty); });
    }

}
