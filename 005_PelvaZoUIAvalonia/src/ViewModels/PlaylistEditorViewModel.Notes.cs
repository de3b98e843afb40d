using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// The editor's notes panel: the playlist's description, the AI-assisted notes stored on it (kept
/// apart from the description until the user takes them over) and the notes of recent generation runs.
/// </summary>
public partial class PlaylistEditorViewModel
{
    private CancellationTokenSource? _aiNotesCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiGeneratedNotes))]
    [NotifyPropertyChangedFor(nameof(HasAiNotesResultMessage))]
    private string? _aiGeneratedDescription;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiNotesResultMessage))]
    private bool _isRefreshingAiNotes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiNotesResultMessage))]
    private string _aiNotesStatusMessage = string.Empty;

    public ObservableCollection<string> AiGeneratedCurationHints { get; } = [];
    public ObservableCollection<PlaylistGenerationHistoryItemViewModel> RecentGenerationHistory { get; } = [];
    public bool HasAiGeneratedNotes => !string.IsNullOrWhiteSpace(AiGeneratedDescription);
    public bool HasGenerationHistory => RecentGenerationHistory.Count > 0;

    /// <summary>The last run's outcome on its own line; shown notes carry it in their card instead.</summary>
    public bool HasAiNotesResultMessage =>
        !IsRefreshingAiNotes && !HasAiGeneratedNotes && !string.IsNullOrWhiteSpace(AiNotesStatusMessage);

    /// <summary>Reads the notes stored on the open playlist and the AI notes of its recent generation runs.</summary>
    private async Task LoadNotesAsync()
    {
        var playlist = await _playlistService.GetPlaylistByIdAsync(PlaylistId);
        AiGeneratedDescription = playlist?.AiGeneratedDescription;
        AiGeneratedProviderName = playlist?.AiGeneratedProviderName;
        AiGeneratedCurationHints.Clear();
        foreach (var hint in ReadHints(playlist?.AiGeneratedCurationHintsJson))
            AiGeneratedCurationHints.Add(hint);

        RecentGenerationHistory.Clear();
        foreach (var run in await _playlistService.GetGenerationHistoryAsync(PlaylistId))
        {
            if (run.AiCurationStatus is null)
                continue;
            RecentGenerationHistory.Add(new PlaylistGenerationHistoryItemViewModel
            {
                GeneratedAt = run.GeneratedAt,
                ProviderName = run.AiCurationProviderName,
                CurationStatus = run.AiCurationStatus,
                Description = run.AiGeneratedDescription,
                Hints = ReadHints(run.AiGeneratedCurationHintsJson),
                Message = run.AiCurationMessage
            });
        }
        OnPropertyChanged(nameof(HasGenerationHistory));
    }

    [RelayCommand]
    private async Task SaveDescriptionAsync()
    {
        await _playlistService.UpdateDescriptionAsync(PlaylistId, Description);
        DescriptionSaveStatusMessage = "Description saved.";
    }

    /// <summary>Asks the AI provider for new notes on the playlist's current tracks and shows what it stored.</summary>
    [RelayCommand]
    private async Task RefreshAiNotesAsync()
    {
        _aiNotesCts = new CancellationTokenSource();
        IsRefreshingAiNotes = true;
        AiNotesStatusMessage = "Writing AI-assisted notes…";
        try
        {
            var result = await _curation.GenerateAndStoreAsync(PlaylistId, _aiNotesCts.Token);
            AiNotesStatusMessage = result.Message
                ?? (result.Status == AiPlaylistCurationStatus.Generated ? "AI-assisted notes updated." : result.Status.ToString());
            await LoadNotesAsync();
        }
        catch (OperationCanceledException)
        {
            AiNotesStatusMessage = "AI-assisted notes cancelled.";
        }
        finally
        {
            IsRefreshingAiNotes = false;
            _aiNotesCts = null;
        }
    }

    [RelayCommand]
    private void CancelAiNotes() => _aiNotesCts?.Cancel();

    [RelayCommand]
    private async Task UseAiGeneratedDescriptionAsync()
    {
        await _playlistService.PromoteGeneratedDescriptionAsync(PlaylistId);
        Description = AiGeneratedDescription;
        DescriptionSaveStatusMessage = "AI-assisted description saved as the playlist description.";
    }

    [RelayCommand]
    private async Task DismissAiNotesAsync()
    {
        await _playlistService.ClearGeneratedCurationAsync(PlaylistId);
        AiNotesStatusMessage = string.Empty;
        await LoadNotesAsync();
    }

    /// <summary>The hints are stored as a JSON array of strings; anything else reads as none.</summary>
    private static IReadOnlyList<string> ReadHints(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch (JsonException) { return []; }
    }
}
