/*
 * Backs a dialog that builds a playlist from one or more artists' tracks, handing counting and
 * creation to an IArtistCompilationService. Changing the top-tracks or minimum-rating option
 * starts a debounced preview that updates the total and filtered counts. Creating is enabled only
 * when the name is not blank and the preview found at least one matching track. A successful
 * create or a cancel raises RequestClose for the owning view.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Presentation.ViewModels;

public partial class ArtistCompilationViewModel : ObservableObject
{
    private readonly IArtistCompilationService _service;
    private readonly IReadOnlyList<string> _artistNames;
    /// <summary>
    /// Source for the current preview, replaced on each refresh so that only the latest request can
    /// update the counts.
    /// </summary>
    private CancellationTokenSource? _previewCts;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate)), NotifyCanExecuteChangedFor(nameof(CreatePlaylistCommand))]
    private string playlistName = string.Empty;

    [ObservableProperty]
    private bool topTracksOnly;

    [ObservableProperty]
    private int minimumRatingIndex = 0;

    [ObservableProperty]
    private int totalCount;

    /// <summary>
    /// FilteredCount changes do not re-query the command by themselves, so RefreshPreviewAsync
    /// calls NotifyCanExecuteChanged after setting it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private int filteredCount;

    [ObservableProperty]
    private bool isBusy;

    public event EventHandler? RequestClose;

    public string HeaderText { get; }

    public bool CanCreate =>
        !string.IsNullOrWhiteSpace(PlaylistName) && FilteredCount > 0;

    public ArtistCompilationViewModel()
    {
        // With no service, RefreshPreviewAsync returns at once, so these sample values stay fixed.
        _service = null!;
        _artistNames = new[] { "Artist 1", "Artist 2" };
        HeaderText = "Create playlist from 2 artists";
        PlaylistName = "Artist Compilation — Artist 1, Artist 2";
        TotalCount = 42;
        FilteredCount = 28;
    }

    public ArtistCompilationViewModel(IArtistCompilationService service, IReadOnlyList<string> artistNames)
    {
        _service = service;
        _artistNames = artistNames;
        // One artist shows its name; three artists give "Create playlist from 3 artists".
        HeaderText = artistNames.Count == 1
            ? $"Create playlist from {artistNames[0]}"
            : $"Create playlist from {artistNames.Count} artists";
        PlaylistName = BuildDefaultName(artistNames);

        _ = RefreshPreviewAsync();
    }

    partial void OnTopTracksOnlyChanged(bool value) => _ = RefreshPreviewAsync();
    partial void OnMinimumRatingIndexChanged(int value) => _ = RefreshPreviewAsync();

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreatePlaylistAsync()
    {
        IsBusy = true;
        try
        {
            await _service.CreateCompilationAsync(BuildOptions());
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open and the message replaces the name.
            PlaylistName = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// MinimumRating passes the selected index as is.
    /// </summary>
    public ArtistCompilationOptions BuildOptions() =>
        new()
        {
            ArtistNames = _artistNames,
            PlaylistName = PlaylistName.Trim(),
            TopTracksOnly = TopTracksOnly,
            TopTracksThreshold = 5,
            MinimumRating = MinimumRatingIndex
        };

    private async Task RefreshPreviewAsync()
    {
        if (_service is null)
            return;

        // Cancelling the previous request first means fast option changes end in a single service
        // call after the 150 ms delay.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        var token = _previewCts.Token;

        try
        {
            await Task.Delay(150, token);
            var (total, filtered) = await _service.PreviewCountAsync(BuildOptions(), token);
            // Rechecked after the await because a newer refresh may have started while the service
            // was running.
            if (!token.IsCancellationRequested)
            {
                TotalCount = total;
                FilteredCount = filtered;
                CreatePlaylistCommand.NotifyCanExecuteChanged();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static string BuildDefaultName(IReadOnlyList<string> artistNames)
    {
        var joined = string.Join(", ", artistNames);
        var name = $"Artist Compilation — {joined}";
        // A 100-character name becomes its first 80 characters plus "…", 81 in total.
        return name.Length > 80 ? name[..80] + "…" : name;
    }
}
