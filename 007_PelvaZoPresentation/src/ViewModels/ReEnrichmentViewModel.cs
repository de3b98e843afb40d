using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// ViewModel for re-enrichment confirmation dialog.
/// Shows the enabled sources and pending work and allows queueing.
/// </summary>
public partial class ReEnrichmentViewModel : ObservableObject
{
    /// <summary>
    /// The enrichment service answers two questions: which tracks still have pending sources, used
    /// for the count, and which sources are pending for one track, used when queueing.
    /// </summary>
    private readonly IMetadataEnrichmentService _enrichmentService;
    private readonly IEnrichmentQueueService _queueService;
    private readonly IDbContextFactory<Data.PelvaZoDbContext> _contextFactory;
    /// <summary>
    /// The track ids are fixed when the dialog is built. Every count and query in this class works
    /// over this same list, and TotalTrackCount is its length, duplicates included.
    /// </summary>
    private readonly IReadOnlyList<int> _trackIds;

    [ObservableProperty]
    private string scopeLabel = "Library";

    [ObservableProperty]
    private int totalTrackCount;

    [ObservableProperty]
    private int tracksWithPendingWork;

    [ObservableProperty]
    private bool forceReprocess;

    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// Enabled metadata sources with their display names.
    /// </summary>
    public ObservableCollection<SourceDisplayItem> EnabledSources { get; } = [];

    /// <summary>
    /// Whether the re-enrichment has been confirmed by the user.
    /// </summary>
    public bool Confirmed { get; private set; }

    public event EventHandler? RequestClose;

    /// <summary>
    /// The constructor only stores its arguments. IsLoading starts true, so LoadAsync must be
    /// called afterwards to fill the sources and the pending count.
    /// </summary>
    public ReEnrichmentViewModel(
        IReadOnlyList<int> trackIds,
        string scopeLabel,
        IMetadataEnrichmentService enrichmentService,
        IEnrichmentQueueService queueService,
        IDbContextFactory<Data.PelvaZoDbContext> contextFactory)
    {
        _trackIds = trackIds;
        _enrichmentService = enrichmentService;
        _queueService = queueService;
        _contextFactory = contextFactory;
        ScopeLabel = scopeLabel;
        TotalTrackCount = trackIds.Count;
    }

    /// <summary>
    /// Loads enabled sources and checks which tracks have pending work.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        StatusMessage = "Analyzing tracks…";

        try
        {
            // Load enabled metadata sources
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // Filtering and ordering run in the database query, highest Priority first, so a
            // source with priority 10 is listed above one with 5. Only the name and priority are
            // fetched.
            var configs = await context.MetadataSourcesConfigs
                .Where(s => s.IsEnabled)
                .OrderByDescending(s => s.Priority)
                .Select(s => new { s.SourceName, s.Priority })
                .ToListAsync(ct);

            // Clearing first lets LoadAsync run again without duplicating entries.
            EnabledSources.Clear();
            foreach (var config in configs)
            {
                EnabledSources.Add(new SourceDisplayItem(
                    config.SourceName,
                    FormatDisplayName(config.SourceName)));
            }

            // Check pending work
            var pendingTracks = await _enrichmentService.GetTrackIdsWithPendingSourcesAsync(
                _trackIds, forceReprocess: false, ct);
            // This query always passes forceReprocess false, whatever the toggle says, so the
            // count shows tracks that are missing a source rather than all tracks.
            TracksWithPendingWork = pendingTracks.Count;

            StatusMessage = TracksWithPendingWork > 0
                ? $"{TracksWithPendingWork:N0} track(s) have sources that haven't been processed yet."
                : "All tracks are fully enriched with active sources.";
        }
        catch (Exception ex)
        {
            // Errors become status text instead of being thrown, and the sources list may be left
            // partly filled.
            StatusMessage = $"Error analyzing tracks: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The toolkit's generated hook runs after ForceReprocess changes. Turning the toggle on needs
    /// no query because every track counts, so 250 tracks gives 250. Turning it off asks the
    /// service again.
    /// </summary>
    partial void OnForceReprocessChanged(bool value)
    {
        // Recalculate when force toggle changes
        if (value)
        {
            TracksWithPendingWork = TotalTrackCount;
            StatusMessage = $"All {TotalTrackCount:N0} track(s) will be re-enriched with active sources.";
        }
        else
        {
            // The returned task is discarded, so the setter returns at once and the count updates
            // later.
            _ = RefreshPendingCountAsync();
        }
    }

    private async Task RefreshPendingCountAsync()
    {
        // No cancellation token is passed. Failures are swallowed, which leaves the previous count
        // and message on screen.
        try
        {
            var pendingTracks = await _enrichmentService.GetTrackIdsWithPendingSourcesAsync(
                _trackIds, forceReprocess: false);
            TracksWithPendingWork = pendingTracks.Count;
            StatusMessage = TracksWithPendingWork > 0
                ? $"{TracksWithPendingWork:N0} track(s) have sources that haven't been processed yet."
                : "All tracks are fully enriched with active sources.";
        }
        catch
        {
            // Silently ignore
        }
    }

    /// <summary>
    /// The toolkit generates StartReEnrichmentCommand from this method, and the command supplies
    /// the cancellation token.
    /// </summary>
    [RelayCommand]
    private async Task StartReEnrichmentAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        StatusMessage = "Queuing tracks for re-enrichment…";

        try
        {
            // Build per-source work items
            var workItems = new List<(int trackId, string sourceName)>();

            // The service is called once per track, each call awaited in turn, and this call
            // honours ForceReprocess. Each pending source becomes its own pair, so two tracks each
            // missing two sources give four work items.
            foreach (var trackId in _trackIds)
            {
                var sources = await _enrichmentService.GetPendingSourcesToEnrichAsync(
                    trackId, ForceReprocess, ct);
                foreach (var source in sources)
                {
                    workItems.Add((trackId, source));
                }
            }

            // Nothing is enqueued here, and the dialog stays open with Confirmed still false.
            if (workItems.Count == 0)
            {
                StatusMessage = "No work to queue — all tracks are fully enriched.";
                IsLoading = false;
                return;
            }

            // The message reports the number returned by the queue service rather than
            // workItems.Count.
            var queued = await _queueService.EnqueuePerSourceAsync(workItems);
            StatusMessage = $"Queued {queued:N0} enrichment task(s) across {_trackIds.Count:N0} track(s).";
            // Confirmed is set before RequestClose is raised, so a close handler that reads it
            // already sees true.
            Confirmed = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error queuing: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel closes the dialog without setting Confirmed, which lets the caller tell a cancel
        // from a queued run.
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Known lowercase source keys are mapped to display names. Any other key, including one with
    /// different casing, is shown unchanged.
    /// </summary>
    private static string FormatDisplayName(string sourceName) => sourceName switch
    {
        "musicbrainz" => "MusicBrainz",
        "acousticbrainz" => "AcousticBrainz",
        "lastfm" => "Last.fm",
        "genius" => "Genius",
        "discogs" => "Discogs",
        "acoustid" => "AcoustID",
        "theaudiodb" => "TheAudioDB",
        _ => sourceName
    };
}
