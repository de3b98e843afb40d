using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Client;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// The playlist generator: a dynamic playlist's name and seed tracks (a library search whose
/// results can be added as seeds), saved as its dynamic configuration before generation starts.
/// Opened with a playlist id it edits that playlist; its other seeds and settings stay as they are.
/// In Remote mode (with the remote client) the playlist is the library host's, read and saved
/// through its settings routes.
/// </summary>
public partial class PlaylistGeneratorViewModel : ObservableObject
{
    /// <summary>How many search results are offered at most.</summary>
    private const int MaxSuggestions = 20;

    /// <summary>The track count a new dynamic playlist asks for, as prompt-made ones do.</summary>
    private const int DefaultResultLimit = 60;

    private readonly ILibraryBrowseService _browseService;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IPlaylistGenerationBackgroundService _generationService;
    private readonly RemoteClient? _remoteClient;
    private int? _playlistId;

    [ObservableProperty] private string _trackSearchText = string.Empty;
    [ObservableProperty] private string _playlistName = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public PlaylistGeneratorViewModel(
        ILibraryBrowseService browseService,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IPlaylistGenerationBackgroundService generationService,
        int? playlistId = null,
        RemoteClient? remoteClient = null)
    {
        _browseService = browseService;
        _contextFactory = contextFactory;
        _generationService = generationService;
        _playlistId = playlistId;
        _remoteClient = remoteClient;
    }

    public ObservableCollection<TrackViewModel> TrackSuggestions { get; } = [];
    public ObservableCollection<TrackViewModel> SeedTracks { get; } = [];

    /// <summary>Reads the edited playlist's name and seed tracks; a new playlist starts empty.</summary>
    public async Task LoadAsync()
    {
        if (_playlistId is not int id)
            return;
        await using var db = await _contextFactory.CreateDbContextAsync();
        var playlist = _remoteClient is not null
            ? await RemoteDynamicPlaylistMapper.ReadAsync(_remoteClient, _browseService, id)
            : await db.Playlists.AsNoTracking()
            .Include(p => p.DynamicConfig).ThenInclude(c => c!.Seeds).ThenInclude(s => s.SeedTrack)
            .SingleOrDefaultAsync(p => p.Id == id);
        if (playlist is null)
            return;
        PlaylistName = playlist.Name;
        foreach (var seed in playlist.DynamicConfig?.Seeds ?? [])
        {
            if (seed.SeedType == "track" && seed.SeedTrack is { } track)
                SeedTracks.Add(new TrackViewModel(track));
        }
    }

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

    [RelayCommand]
    private void RemoveTrackSeed(TrackViewModel? track)
    {
        if (track is not null)
            SeedTracks.Remove(track);
    }

    /// <summary>
    /// Saves the name and seed tracks (creating the dynamic playlist when new) and starts its
    /// generation in the background.
    /// </summary>
    [RelayCommand]
    private async Task GenerateAsync()
    {
        if (string.IsNullOrWhiteSpace(PlaylistName) || SeedTracks.Count == 0)
        {
            StatusMessage = "Name the playlist and add at least one seed track.";
            return;
        }

        int playlistId;
        if (_remoteClient is not null)
            _playlistId = playlistId = await SaveToHostAsync(_remoteClient);
        else await using (var db = await _contextFactory.CreateDbContextAsync())
        {
            Playlist playlist;
            if (_playlistId is int id)
            {
                playlist = await db.Playlists.Include(p => p.DynamicConfig).ThenInclude(c => c!.Seeds)
                    .SingleAsync(p => p.Id == id);
                playlist.DynamicConfig ??= NewConfig();
                foreach (var seed in playlist.DynamicConfig.Seeds.Where(s => s.SeedType == "track").ToList())
                {
                    playlist.DynamicConfig.Seeds.Remove(seed);
                    db.Remove(seed);
                }
                playlist.DynamicConfig.LastGeneratedAt = null;
            }
            else
            {
                playlist = new Playlist
                {
                    PlaylistType = "dynamic",
                    SortOrder = "manual",
                    MaxTrackCount = DefaultResultLimit,
                    CreatedAt = DateTime.UtcNow,
                    DynamicConfig = NewConfig(),
                };
                db.Playlists.Add(playlist);
            }

            playlist.Name = PlaylistName.Trim();
            playlist.UpdatedAt = DateTime.UtcNow;
            foreach (var track in SeedTracks)
                playlist.DynamicConfig.Seeds.Add(new DynamicPlaylistSeed { SeedType = "track", SeedTrackId = track.Id });
            await db.SaveChangesAsync();
            // Saving again updates this playlist instead of creating another.
            _playlistId = playlistId = playlist.Id;
        }

        var start = await _generationService.StartGenerationAsync(playlistId);
        StatusMessage = start.Status == PlaylistGenerationStartStatus.AlreadyRunning
            ? "Saved. Another playlist is still generating; this one starts when asked again."
            : "Saved. Generating…";
    }

    /// <summary>
    /// Remote mode: the same save as the host's playlist, read from the host when edited so that its
    /// other seeds and settings stay; returns its id.
    /// </summary>
    private async Task<int> SaveToHostAsync(RemoteClient client)
    {
        var playlist = (_playlistId is int id ? await RemoteDynamicPlaylistMapper.ReadAsync(client, _browseService, id) : null)
            ?? new Playlist { DynamicConfig = NewConfig() };
        playlist.Name = PlaylistName.Trim();
        playlist.DynamicConfig!.Seeds = playlist.DynamicConfig.Seeds.Where(s => s.SeedType != "track")
            .Concat(SeedTracks.Select(t => new DynamicPlaylistSeed { SeedType = "track", SeedTrackId = t.Id })).ToList();
        var settings = RemoteDynamicPlaylistMapper.ToSettings(playlist, await HostTagFilterSupport.IsSupportedAsync(client));
        if (_playlistId is not int existing)
            return (await client.CreateDynamicPlaylistAsync(settings))!.PlaylistId;
        await client.UpdateDynamicPlaylistSettingsAsync(existing, settings);
        return existing;
    }

    /// <summary>A new configuration with the built-in similarity weights.</summary>
    private static DynamicPlaylistConfig NewConfig()
    {
        var w = SimilarityWeightDefaults.BuiltIn;
        return new DynamicPlaylistConfig
        {
            AlgorithmVersion = 1,
            ResultLimit = DefaultResultLimit,
            WeightGenre = w.Genre ?? 0,
            WeightSubgenre = w.Subgenre ?? 0,
            WeightTone = w.Tone ?? 0,
            WeightMood = w.Mood ?? 0,
            WeightVocal = w.Vocal ?? 0,
            WeightEra = w.Era ?? 0,
            WeightTempo = w.Tempo ?? 0,
            WeightInstrumentation = w.Instrumentation ?? 0,
            WeightLyrical = w.Lyrical ?? 0,
            WeightProduction = w.Production ?? 0,
        };
    }
}
