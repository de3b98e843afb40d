using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// The seed-track picker of the playlist generator: a library search whose results can be added
/// as seeds.
/// </summary>
public partial class PlaylistGeneratorViewModel : ObservableObject
{
    /// <summary>How many search results are offered at most.</summary>
    private const int MaxSuggestions = 20;

    private readonly ILibraryBrowseService _browseService;

    [ObservableProperty] private string _trackSearchText = string.Empty;

    public PlaylistGeneratorViewModel(ILibraryBrowseService browseService)
    {
        _browseService = browseService;
    }

    public ObservableCollection<TrackViewModel> TrackSuggestions { get; } = [];
    public ObservableCollection<TrackViewModel> SeedTracks { get; } = [];

    /// <summary>Replaces the suggestions with the tracks matching the search text; blank text clears them.</summary>
    public async Task SearchTracksAsync()
    {
        TrackSuggestions.Clear();
        if (string.IsNullOrWhiteSpace(TrackSearchText))
            return;
        var results = await _browseService.SearchTracksAsync(TrackSearchText.Trim(), maxResults: MaxSuggestions);
        foreach (var result in results)
            TrackSuggestions.Add(new TrackViewModel(result.Track));
    }

    /// <summary>A track already among the seeds is not added twice.</summary>
    [RelayCommand]
    private void AddTrackSeed(TrackViewModel track)
    {
        if (SeedTracks.All(t => t.Id != track.Id))
            SeedTracks.Add(track);
    }
}
