/*
 * Loads, generates and reviews the open playlist's learned weight suggestions and library
 * expansion recommendations, and turns the recently reviewed ones into summary lines.
 * LoadTracksAsync calls LoadLearningAsync, which reads both lists. It clears the status messages
 * only when the playlist id differs from the one last loaded. Each review command calls its
 * service and then reloads the list it changed; each reload replaces the whole collection and
 * raises the Has flags by hand. Expansion runs go through a background runner that serves one
 * playlist at a time. InitializeLearning subscribes to its events, posts them to the UI thread and
 * ignores progress and completion meant for other playlists.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// The notes panel's learned preferences (weight changes the playlist's plays, skips, ratings and
/// favourites suggest, each applied or rejected) and library expansion recommendations (artists
/// and albums from the library's similarity and the AI discovery, each saved or dismissed). The
/// pending ones show as cards; the recent ones make the summary lines.
/// </summary>
public partial class PlaylistEditorViewModel
{
    private IPlaylistPreferenceLearningService _learning = null!;
    private ILibraryExpansionRecommendationService _expansion = null!;
    private ILibraryExpansionRecommendationBackgroundService _expansionRunner = null!;
    /// <summary>
    /// The playlist id the status messages were last reset for. It starts at 0, and LoadTracksAsync
    /// returns early for ids of 0 or less, so the first load of any stored playlist resets them.
    /// </summary>
    private int _learningLoadedFor;

    public ObservableCollection<LearnedPlaylistPreferenceItemViewModel> LearnedPreferences { get; } = [];
    public ObservableCollection<LibraryExpansionRecommendationItemViewModel> PendingLibraryExpansionRecommendationsView { get; } = [];
    /// <summary>
    /// These flags are computed and never raise change notifications themselves; the load methods
    /// raise them after refilling the collections or setting the summaries.
    /// </summary>
    public bool HasPendingLearnedPreferences => LearnedPreferences.Count > 0;
    public bool HasLearnedTasteProfileSummary => !string.IsNullOrWhiteSpace(LearnedTasteProfileSummary);
    public bool HasPendingLibraryExpansionRecommendations => PendingLibraryExpansionRecommendationsView.Count > 0;
    public bool HasLibraryExpansionSummary => !string.IsNullOrWhiteSpace(LibraryExpansionSummary);

    /// <summary>The background run's events arrive on its thread and are handled on the UI thread.</summary>
    private void InitializeLearning(
        IPlaylistPreferenceLearningService learning,
        ILibraryExpansionRecommendationService expansion,
        ILibraryExpansionRecommendationBackgroundService expansionRunner)
    {
        _learning = learning;
        _expansion = expansion;
        _expansionRunner = expansionRunner;
        // The running flag is set whichever playlist the run belongs to, so the panel shows a run
        // for another playlist as busy too.
        expansionRunner.Started += _ => Dispatcher.UIThread.Post(() => IsLibraryExpansionGenerationRunning = true);
        expansionRunner.ProgressChanged += (playlistId, progress) => Dispatcher.UIThread.Post(() =>
        {
            if (playlistId == PlaylistId)
                LibraryExpansionStatusMessage = progress.Message;
        });
        expansionRunner.Completed += completed => Dispatcher.UIThread.Post(async () =>
        {
            // The flag is read back from the runner rather than cleared, so it matches the
            // runner's state when this posted handler actually runs.
            IsLibraryExpansionGenerationRunning = _expansionRunner.IsRunning;
            if (completed.PlaylistId != PlaylistId)
                return;
            // A run that succeeded leaves its last progress report, the summary, as the message.
            if (!completed.Succeeded)
                LibraryExpansionStatusMessage = $"Library expansion failed: {completed.ErrorMessage}";
            // The reload runs after failed runs as well, so any recommendations stored before the
            // failure still appear.
            await LoadLibraryExpansionAsync();
        });
    }

    /// <summary>Reads the open playlist's pending and recent suggestions and recommendations.</summary>
    private async Task LoadLearningAsync()
    {
        // Moving or removing tracks reloads the same playlist and keeps the messages; switching
        // playlists clears them. On a switch, the runner's latest progress message is taken over
        // if the runner is working on the playlist being opened.
        if (_learningLoadedFor != PlaylistId)
        {
            _learningLoadedFor = PlaylistId;
            LearnedPreferenceStatusMessage = string.Empty;
            LibraryExpansionStatusMessage = _expansionRunner.ActivePlaylistId == PlaylistId
                ? _expansionRunner.CurrentProgress?.Message ?? string.Empty
                : string.Empty;
        }
        IsLibraryExpansionGenerationRunning = _expansionRunner.IsRunning;
        await LoadLearnedPreferencesAsync();
        await LoadLibraryExpansionAsync();
    }

    private async Task LoadLearnedPreferencesAsync()
    {
        var pending = await _learning.GetPendingSuggestionsAsync(PlaylistId);
        // Both reads finish before the collection is cleared, so a failing read leaves the old
        // cards in place.
        var recent = (await _learning.GetRecentSuggestionsAsync(PlaylistId)).Select(ToItem).ToList();
        LearnedPreferences.Clear();
        foreach (var suggestion in pending)
            LearnedPreferences.Add(ToItem(suggestion));
        OnPropertyChanged(nameof(HasPendingLearnedPreferences));

        // The latest approval of each dimension, and how many were turned down.
        var applied = recent.Where(p => p.ReviewStatus == "approved").DistinctBy(p => p.DimensionName)
            .Select(p => $"{p.DimensionDisplay} {p.SuggestedWeightDisplay} ({p.WeightDeltaDisplay})").ToList();
        var rejected = recent.Count(p => p.ReviewStatus == "rejected");
        // Parts that are null are dropped. For example, one approval and two rejections give
        // "Learned from your listening: <dimension> <weight> (<delta>). 2 suggestions rejected."
        // With neither, the summary is empty and HasLearnedTasteProfileSummary is false.
        LearnedTasteProfileSummary = string.Join(" ", new[]
        {
            applied.Count > 0 ? $"Learned from your listening: {string.Join(", ", applied)}." : null,
            rejected > 0 ? $"{rejected} suggestion{(rejected == 1 ? "" : "s")} rejected." : null,
        }.Where(part => part is not null));
        OnPropertyChanged(nameof(HasLearnedTasteProfileSummary));
    }

    private async Task LoadLibraryExpansionAsync()
    {
        // The finally block clears the refreshing flag even when a read throws, but the exception
        // still reaches the caller, such as the Completed handler.
        IsRefreshingLibraryExpansionRecommendations = true;
        try
        {
            var pending = await _expansion.GetPendingRecommendationsAsync(PlaylistId);
            var recent = (await _expansion.GetRecentRecommendationsAsync(PlaylistId)).Select(ToItem).ToList();
            PendingLibraryExpansionRecommendationsView.Clear();
            foreach (var recommendation in pending)
                PendingLibraryExpansionRecommendationsView.Add(ToItem(recommendation));
            OnPropertyChanged(nameof(HasPendingLibraryExpansionRecommendations));

            // Saved recommendations are split by IsExternalRecommendation: external ones count as
            // the watchlist. For example, 2 local saves, 1 external save and nothing dismissed
            // give "Recently reviewed: 2 saved for later, 1 on the watchlist."
            var saved = recent.Count(r => r.ReviewStatus == "saved" && !r.IsExternalRecommendation);
            var watchlisted = recent.Count(r => r.ReviewStatus == "saved" && r.IsExternalRecommendation);
            var dismissed = recent.Count(r => r.ReviewStatus == "dismissed");
            var parts = new[]
            {
                saved > 0 ? $"{saved} saved for later" : null,
                watchlisted > 0 ? $"{watchlisted} on the watchlist" : null,
                dismissed > 0 ? $"{dismissed} dismissed" : null,
            }.Where(part => part is not null).ToList();
            LibraryExpansionSummary = parts.Count > 0 ? $"Recently reviewed: {string.Join(", ", parts)}." : string.Empty;
            OnPropertyChanged(nameof(HasLibraryExpansionSummary));
        }
        finally
        {
            IsRefreshingLibraryExpansionRecommendations = false;
        }
    }

    /// <summary>Learns suggestions from the playlist's signals and shows the pending ones.</summary>
    [RelayCommand]
    private async Task RefreshLearnedPreferencesAsync()
    {
        IsRefreshingLearnedPreferences = true;
        // The message is replaced by the outcome or the failure below; the busy flag is reset in
        // finally either way.
        LearnedPreferenceStatusMessage = "Checking this playlist's plays, skips, ratings and favourites...";
        try
        {
            var suggestions = await _learning.GenerateSuggestionsAsync(PlaylistId);
            LearnedPreferenceStatusMessage = suggestions.Count > 0
                ? $"{suggestions.Count} learned preference suggestion{(suggestions.Count == 1 ? "" : "s")} to review."
                : "No new suggestions: too few completed plays and skips from this playlist yet to tell what you keep "
                  + "from what you skip, or no listening since the last suggestions that changes a weight.";
            // LoadLearnedPreferencesAsync does not touch the status message, so the count message
            // set just above stays visible beside the refreshed cards.
            await LoadLearnedPreferencesAsync();
        }
        catch (Exception ex)
        {
            // Only this command catches; a failure in the other load paths reaches their callers.
            LearnedPreferenceStatusMessage = $"Checking learned preferences failed: {ex.Message}";
        }
        finally
        {
            IsRefreshingLearnedPreferences = false;
        }
    }

    [RelayCommand]
    private Task ApproveLearnedPreferenceAsync(int id) => ReviewLearnedPreferenceAsync(id, approve: true);

    [RelayCommand]
    private Task RejectLearnedPreferenceAsync(int id) => ReviewLearnedPreferenceAsync(id, approve: false);

    private async Task ReviewLearnedPreferenceAsync(int id, bool approve)
    {
        // The card is looked up before the review because the reload below replaces the
        // collection. An id with no card leaves item null, and the interpolated names come out
        // blank.
        var item = LearnedPreferences.FirstOrDefault(p => p.Id == id);
        // A false result means the service found the suggestion already reviewed; the list is
        // reloaded in either case.
        var reviewed = await _learning.ReviewSuggestionAsync(id, approve);
        LearnedPreferenceStatusMessage = !reviewed
            ? "That suggestion was already reviewed."
            : approve
                ? $"Applied: the {item?.DimensionDisplay} weight is now {item?.SuggestedWeightDisplay}."
                : $"Rejected the {item?.DimensionDisplay} suggestion.";
        await LoadLearnedPreferencesAsync();
    }

    /// <summary>Starts the background run; its progress and outcome come back through its events.</summary>
    [RelayCommand]
    private async Task RefreshLibraryExpansionRecommendationsAsync()
    {
        // On a successful start nothing is set here. The Started event sets the running flag, and
        // ProgressChanged and Completed supply the messages.
        var start = await _expansionRunner.StartGenerationAsync(PlaylistId);
        if (start.Status == LibraryExpansionRecommendationGenerationStartStatus.AlreadyRunning)
            LibraryExpansionStatusMessage = start.ActivePlaylistId == PlaylistId
                ? "Library expansion is already running for this playlist."
                : "Library expansion is running for another playlist; try again when it is done.";
    }

    [RelayCommand]
    private Task SaveLibraryExpansionRecommendationAsync(int id) => ReviewLibraryExpansionRecommendationAsync(id, save: true);

    [RelayCommand]
    private Task DismissLibraryExpansionRecommendationAsync(int id) => ReviewLibraryExpansionRecommendationAsync(id, save: false);

    private async Task ReviewLibraryExpansionRecommendationAsync(int id, bool save)
    {
        // This is the same pre-review lookup as for preferences; IsExternalRecommendation selects
        // the watchlist wording over "Saved for later".
        var item = PendingLibraryExpansionRecommendationsView.FirstOrDefault(r => r.Id == id);
        var reviewed = await _expansion.ReviewRecommendationAsync(id, save);
        LibraryExpansionStatusMessage = !reviewed
            ? "That recommendation was already reviewed."
            : save
                ? $"{(item?.IsExternalRecommendation == true ? "Added to the watchlist" : "Saved for later")}: {item?.TitleDisplay}."
                : $"Dismissed: {item?.TitleDisplay}.";
        await LoadLibraryExpansionAsync();
    }

    /// <summary>
    /// DimensionDisplay upper-cases only the first character, so "tempo" becomes "Tempo". An empty
    /// name stays empty instead of indexing [0], and a null explanation becomes empty.
    /// </summary>
    private static LearnedPlaylistPreferenceItemViewModel ToItem(LearnedPlaylistPreference p) => new()
    {
        Id = p.Id,
        DimensionName = p.DimensionName,
        DimensionDisplay = p.DimensionName.Length > 0 ? char.ToUpperInvariant(p.DimensionName[0]) + p.DimensionName[1..] : string.Empty,
        CurrentWeight = p.CurrentWeight,
        SuggestedWeight = p.SuggestedWeight,
        NormalizedConfidence = p.NormalizedConfidence,
        PositiveSignalCount = p.PositiveSignalCount,
        NegativeSignalCount = p.NegativeSignalCount,
        ExplanationText = p.ExplanationText ?? string.Empty,
        CreatedAt = p.CreatedAt,
        ReviewedAt = p.ReviewedAt,
        ReviewStatus = p.ReviewStatus,
    };

    /// <summary>
    /// This is a plain field-for-field copy, and unlike the preference mapping it keeps a null
    /// ExplanationText as null.
    /// </summary>
    private static LibraryExpansionRecommendationItemViewModel ToItem(LibraryExpansionRecommendation r) => new()
    {
        Id = r.Id,
        RecommendationType = r.RecommendationType,
        RecommendationSource = r.RecommendationSource,
        ProviderName = r.ProviderName,
        ExternalLookupUrl = r.ExternalLookupUrl,
        ExternalRecommendedTrackTitle = r.ExternalRecommendedTrackTitle,
        ExternalDescriptorSummary = r.ExternalDescriptorSummary,
        ArtistName = r.ArtistName,
        AlbumTitle = r.AlbumTitle,
        SampleTrackId = r.SampleTrackId,
        SampleTrackTitle = r.SampleTrackTitle,
        AverageSimilarity = r.AverageSimilarity,
        MatchCount = r.MatchCount,
        NormalizedConfidence = r.NormalizedConfidence,
        SeedSummary = r.SeedSummary,
        ExplanationText = r.ExplanationText,
        ReviewStatus = r.ReviewStatus,
        CreatedAt = r.CreatedAt,
        ReviewedAt = r.ReviewedAt,
    };
}
