/*
 * A three-step Spotify import wizard. LoadAsync fills Playlists with selectable wrappers.
 * ReviewMappingsAsync builds one preview per ticked playlist into a shared list and moves to step
 * 2. CommitImportAsync commits each stored preview, totals the results and moves to step 3. The
 * derived flags raise no change notices on their own, so the methods raise them after changing
 * their inputs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// Spotify playlist import in three steps: pick the connected account's playlists, review the
/// proposed track mappings, and commit the import.
/// </summary>
public partial class SpotifyImportViewModel : ObservableObject
{
    private readonly ISpotifyConnectorService _spotify;
    /// <summary>
    /// Written by the review step and read by the commit step. Each review clears the list first,
    /// and a review that throws partway keeps the previews already built.
    /// </summary>
    private readonly List<SpotifyImportPreviewResult> _previews = [];

    /// <summary>
    /// 1 is playlist selection, 2 is the mapping review and 3 is the results. The IsStep flags are
    /// re-raised whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3))]
    private int _step = 1;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isImporting;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _importProgress = string.Empty;
    [ObservableProperty] private string _resultsSummary = string.Empty;
    [ObservableProperty] private bool _excludeLiveTracks = true;

    public SpotifyImportViewModel(ISpotifyConnectorService spotify)
    {
        _spotify = spotify;
    }

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;

    public ObservableCollection<SpotifyPlaylistChoice> Playlists { get; } = [];
    /// <summary>Tracks that need the user's choice before the import; the connector proposes none here.</summary>
    public ObservableCollection<object> MappingReviewRows { get; } = [];
    public ObservableCollection<string> UnmatchedTracks { get; } = [];

    /// <summary>
    /// CanReview is raised by each choice's change handler and after loading. CanCommit is raised
    /// after review and after commit.
    /// </summary>
    public bool CanReview => Playlists.Any(p => p.IsSelected) && !IsLoading;
    public bool CanCommit => _previews.Count > 0 && !IsImporting;
    public bool HasNoReviewRows => MappingReviewRows.Count == 0;
    public bool HasUnmatched => UnmatchedTracks.Count > 0;

    /// <summary>Raised when the dialog should close.</summary>
    public event EventHandler? RequestClose;

    public async Task LoadAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading your Spotify playlists…";
        try
        {
            // When Spotify is not connected, the method returns before clearing, so any earlier
            // list stays. The finally block still resets IsLoading.
            if (!await _spotify.IsConnectedAsync())
            {
                StatusMessage = "Spotify is not connected.";
                return;
            }

            Playlists.Clear();
            foreach (var playlist in await _spotify.GetUserPlaylistsAsync())
            {
                var choice = new SpotifyPlaylistChoice(playlist);
                // Ticking or unticking a playlist re-evaluates CanReview.
                choice.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanReview));
                Playlists.Add(choice);
            }
            // One playlist gives "1 playlist", and three give "3 playlists".
            StatusMessage = $"{Playlists.Count} playlist{(Playlists.Count == 1 ? "" : "s")}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load Spotify playlists: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(CanReview));
        }
    }

    [RelayCommand]
    private async Task ReviewMappingsAsync()
    {
        IsLoading = true;
        _previews.Clear();
        try
        {
            // Ticked playlists are matched one at a time, each under its choice's name. The wizard
            // moves to step 2 only after every one succeeds.
            foreach (var choice in Playlists.Where(p => p.IsSelected))
            {
                StatusMessage = $"Matching “{choice.Name}”…";
                _previews.Add(await _spotify.PreviewPlaylistImportAsync(
                    choice.Playlist,
                    new SpotifyImportOptions { PlaylistNameOverride = choice.Name }));
            }
            StatusMessage = string.Empty;
            Step = 2;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Matching failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(CanCommit));
            OnPropertyChanged(nameof(HasNoReviewRows));
        }
    }

    [RelayCommand]
    private void BackToSelection() => Step = 1;

    [RelayCommand]
    private async Task CommitImportAsync()
    {
        IsImporting = true;
        UnmatchedTracks.Clear();
        int imported = 0, resolved = 0, failed = 0;
        try
        {
            foreach (var preview in _previews)
            {
                ImportProgress = $"Importing “{preview.Playlist.Name}”…";
                var result = await _spotify.CommitPlaylistImportAsync(preview);
                // Only successful commits count as imported, but the matched and missing counts
                // add up from every result. For example, one success with 10 matched and 2 missing
                // plus one failure with 5 missing reads "Imported 1 playlist: 10 tracks matched, 7
                // not found."
                if (result.Success)
                    imported++;
                resolved += result.ResolvedCount;
                failed += result.FailedCount;
                // Every message from each result joins this list, which also feeds the clipboard
                // text.
                foreach (var message in result.Messages)
                    UnmatchedTracks.Add(message);
            }
            ResultsSummary = $"Imported {imported} playlist{(imported == 1 ? "" : "s")}: {resolved} tracks matched, {failed} not found.";
            Step = 3;
        }
        catch (Exception ex)
        {
            // An exception stops the loop with the earlier playlists already committed, leaves
            // Step unchanged, and shows the error instead of a summary.
            StatusMessage = $"Import failed: {ex.Message}";
        }
        finally
        {
            IsImporting = false;
            ImportProgress = string.Empty;
            OnPropertyChanged(nameof(HasUnmatched));
            OnPropertyChanged(nameof(CanCommit));
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(this, EventArgs.Empty);

    /// <summary>The tracks that found no local match, one a line, for the clipboard.</summary>
    public string GetUnmatchedClipboardText() => string.Join(Environment.NewLine, UnmatchedTracks);
}

/// <summary>One of the account's Spotify playlists, ticked for import or not.</summary>
public partial class SpotifyPlaylistChoice(SpotifyPlaylistInfo playlist) : ObservableObject
{
    /// <summary>
    /// Starts unticked. Its change notice is what LoadAsync listens to.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public SpotifyPlaylistInfo Playlist { get; } = playlist;
    public string Name => Playlist.Name;
    public int? TrackCount => Playlist.TrackCount;
}
