/*
 * Collects a playlist name, seeds, tag filters and ten similarity weights, stores them as a
 * dynamic playlist configuration and then asks the background generation service to start on that
 * playlist. After construction, LoadSuggestionsAsync fills the form when an existing playlist is
 * being edited. It reads from the local database or, when a remote client is given, through the
 * host mapper. Seeds is the central shared state. Its CollectionChanged handler keeps CanGenerate
 * and the Generate command current, and NotifySeedsChanged refreshes the per-type seed views and,
 * while a restrict flag is on, rewrites the required genre or mood text from the seeds. Both save
 * paths go through ApplyTo, so the local and remote saves copy the same fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Client;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// The dynamic playlist dialog: seeds (tracks and artists), filters and similarity weights are
/// saved as the playlist's dynamic configuration, then generation starts in the background.
/// Opened with a playlist id it edits that playlist's configuration. In Remote mode (with the
/// remote client) the playlist is the library host's, read and saved through its settings routes.
/// </summary>
public partial class PlaylistGeneratorViewModel : ObservableObject
{
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly ILibraryBrowseService _browseService;
    private readonly IPlaylistGenerationBackgroundService _generationService;
    private readonly IPromptToPlaylistService _promptService;
    /// <summary>
    /// Null selects the local database for loading and saving; a client sends both through the
    /// library host instead.
    /// </summary>
    private readonly RemoteClient? _remoteClient;
    /// <summary>
    /// Null means a new playlist. This changes the dialog title, the button label, and whether
    /// saving creates a playlist or updates this one.
    /// </summary>
    private readonly int? _playlistId;

    /// <summary>
    /// Raising CanGenerate and the command's CanExecute here lets the Generate button enable as
    /// soon as the name is non-blank, provided seeds exist.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGenerate))]
    [NotifyCanExecuteChangedFor(nameof(GeneratePlaylistCommand))]
    private string _playlistName = string.Empty;

    [ObservableProperty] private string _artistSearchText = string.Empty;
    [ObservableProperty] private string _trackSearchText = string.Empty;
    [ObservableProperty] private string _genreText = string.Empty;
    [ObservableProperty] private string _moodText = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _showAdvancedFilters;
    [ObservableProperty] private string _promptText = string.Empty;
    [ObservableProperty] private bool _isInterpreting;
    [ObservableProperty] private string _interpretationStatus = string.Empty;
    /// <summary>
    /// While true, FollowSeeds replaces RequiredGenresText with the genre seeds whenever seeds
    /// change or the flag turns on; the mood flag works the same way for RequiredMoodsText.
    /// </summary>
    [ObservableProperty] private bool _restrictToSeedGenres;
    [ObservableProperty] private bool _restrictToSeedMoods;
    /// <summary>Why the library host cannot keep some tag filters; null when it can (or the library is local).</summary>
    [ObservableProperty] private string? _hostFilterNotice;

    /// <summary>
    /// ApplyTo saves this both as the configuration's ResultLimit and as the playlist's
    /// MaxTrackCount.
    /// </summary>
    [ObservableProperty] private int _resultLimit = 50;
    [ObservableProperty] private int _minSimilarityThreshold;
    [ObservableProperty] private bool _requireTopTracksOnly;
    [ObservableProperty] private bool _excludeLiveTracks = true;
    [ObservableProperty] private bool _generateAiPlaylistNotes;
    /// <summary>
    /// ApplyTo stores any value other than "Off", "Assist" or "Review" as "Assist".
    /// </summary>
    [ObservableProperty] private string _aiMatchingMode = "Assist";
    [ObservableProperty] private string _requiredGenresText = string.Empty;
    [ObservableProperty] private string _requiredMoodsText = string.Empty;
    /// <summary>
    /// These nullable texts are converted to the stored "|"-separated form by ToStored on save and
    /// back by ToText on load.
    /// </summary>
    [ObservableProperty] private string? _excludedGenres;
    [ObservableProperty] private string? _excludedMoods;
    [ObservableProperty] private string? _excludedThemes;
    [ObservableProperty] private string? _excludedInstruments;
    [ObservableProperty] private string? _excludedSubgenres;
    [ObservableProperty] private string? _requiredSubgenres;
    [ObservableProperty] private string? _requiredThemes;
    [ObservableProperty] private string? _requiredInstruments;
    [ObservableProperty] private string? _requiredVocalTypes;
    [ObservableProperty] private string? _requiredProductionStyles;
    [ObservableProperty] private string? _requiredLanguage;
    [ObservableProperty] private int? _eraStartYear;
    [ObservableProperty] private int? _eraEndYear;

    /// <summary>
    /// The constructor seeds these from the built-in defaults through ResetWeights; loading an
    /// edited playlist or applying an AI plan overwrites them afterwards.
    /// </summary>
    [ObservableProperty] private double _weightGenre;
    [ObservableProperty] private double _weightSubgenre;
    [ObservableProperty] private double _weightTone;
    [ObservableProperty] private double _weightMood;
    [ObservableProperty] private double _weightVocal;
    [ObservableProperty] private double _weightEra;
    [ObservableProperty] private double _weightTempo;
    [ObservableProperty] private double _weightInstrumentation;
    [ObservableProperty] private double _weightLyrical;
    [ObservableProperty] private double _weightProduction;

    public PlaylistGeneratorViewModel(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        ILibraryBrowseService browseService,
        IPlaylistGenerationBackgroundService generationService,
        IPromptToPlaylistService promptService,
        int? playlistId = null,
        RemoteClient? remoteClient = null)
    {
        _contextFactory = contextFactory;
        _browseService = browseService;
        _generationService = generationService;
        _promptService = promptService;
        _playlistId = playlistId;
        _remoteClient = remoteClient;
        // Runs before any load, so a new playlist shows the built-in weights and an edited one
        // only replaces them if its configuration is found.
        ResetWeights();
        // Catches every change to Seeds, including the Clear calls in loading and prompt
        // interpretation. This matters because only some paths also call NotifySeedsChanged.
        Seeds.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CanGenerate));
            GeneratePlaylistCommand.NotifyCanExecuteChanged();
        };
    }

    public string DialogTitle => _playlistId is null ? "Generate Dynamic Playlist" : "Edit Dynamic Playlist";
    public string GenerateButtonLabel => _playlistId is null ? "Generate Playlist" : "Save and Regenerate";
    public bool IsToneEnabled => SimilarityFeatures.IsToneEnabled;
    public IReadOnlyList<string> AiMatchingModes { get; } = ["Off", "Assist", "Review"];

    public ObservableCollection<SeedItemViewModel> Seeds { get; } = [];
    /// <summary>
    /// These filtered views are computed again on every read and raise no change events of their
    /// own; NotifySeedsChanged raises them by name.
    /// </summary>
    public IEnumerable<SeedItemViewModel> ArtistSeeds => Seeds.Where(s => s.SeedType == "artist");
    public IEnumerable<SeedItemViewModel> TrackSeeds => Seeds.Where(s => s.SeedType == "track");
    public IEnumerable<SeedItemViewModel> GenreSeeds => Seeds.Where(s => s.SeedType == "genre");
    public IEnumerable<SeedItemViewModel> MoodSeeds => Seeds.Where(s => s.SeedType == "mood");
    public ObservableCollection<string> ArtistSuggestions { get; } = [];
    public ObservableCollection<TrackViewModel> TrackSuggestions { get; } = [];

    public bool CanGenerate => !string.IsNullOrWhiteSpace(PlaylistName) && Seeds.Count > 0;

    /// <summary>Raised once the playlist is saved and its generation has started.</summary>
    public event EventHandler? PlaylistGenerated;

    /// <summary>Fills the dialog from the edited playlist's saved configuration; a new playlist starts empty.</summary>
    public async Task LoadSuggestionsAsync()
    {
        // Checked before the playlist id, so a new remote playlist also shows the notice. The
        // notice is only ever set here, never cleared.
        if (_remoteClient is not null && !await HostTagFilterSupport.IsSupportedAsync(_remoteClient))
            HostFilterNotice = HostTagFilterSupport.Notice;
        // A new playlist keeps the defaults set in the constructor and the field initialisers.
        if (_playlistId is not int id)
            return;
        await using var db = await _contextFactory.CreateDbContextAsync();
        // The local query loads without tracking and includes each seed's track, because track
        // seeds build their label from its title and artist.
        var playlist = _remoteClient is not null
            ? await RemoteDynamicPlaylistMapper.ReadAsync(_remoteClient, _browseService, id)
            : await db.Playlists.AsNoTracking()
            .Include(p => p.DynamicConfig).ThenInclude(c => c!.Seeds).ThenInclude(s => s.SeedTrack)
            .SingleOrDefaultAsync(p => p.Id == id);
        // A missing playlist, or one without a dynamic configuration, leaves the form at its
        // defaults.
        if (playlist?.DynamicConfig is not { } c)
            return;

        PlaylistName = playlist.Name;
        ResultLimit = c.ResultLimit;
        MinSimilarityThreshold = c.MinSimilarityThreshold;
        RequireTopTracksOnly = c.RequireTopTracksOnly;
        ExcludeLiveTracks = c.ExcludeLiveTracks;
        GenerateAiPlaylistNotes = c.GenerateAiPlaylistNotes;
        AiMatchingMode = c.AiMatchingMode;
        RequiredGenresText = ToText(c.RequiredGenres);
        RequiredMoodsText = ToText(c.RequiredMoods);
        (ExcludedGenres, ExcludedMoods, ExcludedThemes, ExcludedInstruments) =
            (ToText(c.ExcludedGenres), ToText(c.ExcludedMoods), ToText(c.ExcludedThemes), ToText(c.ExcludedInstruments));
        (RequiredSubgenres, ExcludedSubgenres, RequiredThemes, RequiredInstruments) =
            (ToText(c.RequiredSubgenres), ToText(c.ExcludedSubgenres), ToText(c.RequiredThemes), ToText(c.RequiredInstruments));
        (RequiredVocalTypes, RequiredProductionStyles, RequiredLanguage) =
            (ToText(c.RequiredVocalTypes), ToText(c.RequiredProductionStyles), c.RequiredLanguage);
        (EraStartYear, EraEndYear) = (c.EraStartYear, c.EraEndYear);
        (WeightGenre, WeightSubgenre, WeightTone, WeightMood, WeightVocal) =
            (c.WeightGenre, c.WeightSubgenre, c.WeightTone, c.WeightMood, c.WeightVocal);
        (WeightEra, WeightTempo, WeightInstrumentation, WeightLyrical, WeightProduction) =
            (c.WeightEra, c.WeightTempo, c.WeightInstrumentation, c.WeightLyrical, c.WeightProduction);

        // The seeds are replaced, not merged. Each Clear and Add fires CollectionChanged, so
        // CanGenerate is re-evaluated as the list refills.
        Seeds.Clear();
        foreach (var seed in c.Seeds)
        {
            // A track seed shows "Title — Artist". Any other seed shows its value, or its type
            // name when the value is null; for example, a genre seed with value "jazz" is labelled
            // "jazz".
            var label = seed.SeedTrack is { } t ? $"{t.Title} — {t.Artist}" : seed.SeedValue ?? seed.SeedType;
            Seeds.Add(new SeedItemViewModel(seed.SeedType, label, seed.SeedValue, seed.SeedTrackId));
        }
        // A required list that is the seeds' own list was saved while following them.
        RestrictToSeedGenres = GenreSeeds.Any() && ToStored(RequiredGenresText) == SeedList(GenreSeeds);
        // Both sides of the comparison pass through ToStored, so the loaded text and the joined
        // seed values are compared in the same stored form. Setting a flag to true triggers
        // FollowSeeds, which writes back the equal value.
        RestrictToSeedMoods = MoodSeeds.Any() && ToStored(RequiredMoodsText) == SeedList(MoodSeeds);
        // Refreshes the four per-type seed views after the reload and re-applies any active
        // restriction.
        NotifySeedsChanged();
    }

    [RelayCommand]
    private async Task SearchArtistsAsync()
    {
        // Cleared before the blank check, so an emptied search box also empties the suggestion
        // list.
        ArtistSuggestions.Clear();
        if (string.IsNullOrWhiteSpace(ArtistSearchText))
            return;
        // At most 20 artists are kept. Only the name is kept, and that name becomes both the
        // seed's label and its value.
        foreach (var artist in (await _browseService.GetArtistsAsync(ArtistSearchText.Trim())).Take(20))
            ArtistSuggestions.Add(artist.Name);
    }

    [RelayCommand]
    private async Task SearchTracksAsync()
    {
        TrackSuggestions.Clear();
        if (string.IsNullOrWhiteSpace(TrackSearchText))
            return;
        // The search is capped at 20 results, and each track is wrapped for display so
        // AddTrackSeed can take it directly.
        foreach (var result in await _browseService.SearchTracksAsync(TrackSearchText.Trim(), maxResults: 20))
            TrackSuggestions.Add(new TrackViewModel(result.Track));
    }

    [RelayCommand]
    private void AddArtistSeed(string? artist)
    {
        // Duplicate artists are matched by exact, case-sensitive value and the name is not
        // trimmed. Genre and mood seeds, by contrast, ignore case.
        if (string.IsNullOrWhiteSpace(artist) || Seeds.Any(s => s.SeedType == "artist" && s.SeedValue == artist))
            return;
        Seeds.Add(new SeedItemViewModel("artist", artist, artist));
        NotifySeedsChanged();
    }

    [RelayCommand]
    private void AddTrackSeed(TrackViewModel? track)
    {
        // Track seeds are matched by track id and carry no value; the id alone identifies the
        // track when saved.
        if (track is null || Seeds.Any(s => s.TrackId == track.Id))
            return;
        Seeds.Add(new SeedItemViewModel("track", $"{track.Title} — {track.Artist}", null, track.Id));
        NotifySeedsChanged();
    }

    /// <summary>
    /// The clear callback runs only after a seed is actually added, so a blank or duplicate entry
    /// stays in the text box.
    /// </summary>
    [RelayCommand]
    private void AddGenreSeed() => AddValueSeed("genre", GenreText, () => GenreText = string.Empty);

    [RelayCommand]
    private void AddMoodSeed() => AddValueSeed("mood", MoodText, () => MoodText = string.Empty);

    /// <summary>
    /// Trims the text first, then ignores the value if it is empty or already a seed of the same
    /// type under a case-insensitive match. For example, "Jazz" is ignored when "jazz" exists.
    /// </summary>
    private void AddValueSeed(string seedType, string value, Action clear)
    {
        value = value.Trim();
        if (value.Length == 0 || Seeds.Any(s => s.SeedType == seedType && string.Equals(s.SeedValue, value, StringComparison.OrdinalIgnoreCase)))
            return;
        Seeds.Add(new SeedItemViewModel(seedType, value, value));
        clear();
        NotifySeedsChanged();
    }

    [RelayCommand]
    private void RemoveSeed(SeedItemViewModel? seed)
    {
        // Remove returns false for a seed not in the list, so no notification is raised for it.
        if (seed is not null && Seeds.Remove(seed))
            NotifySeedsChanged();
    }

    [RelayCommand]
    private void ResetWeights()
    {
        // Any weight the built-in defaults leave null becomes 0.
        var w = SimilarityWeightDefaults.BuiltIn;
        WeightGenre = w.Genre ?? 0;
        WeightSubgenre = w.Subgenre ?? 0;
        WeightTone = w.Tone ?? 0;
        WeightMood = w.Mood ?? 0;
        WeightVocal = w.Vocal ?? 0;
        WeightEra = w.Era ?? 0;
        WeightTempo = w.Tempo ?? 0;
        WeightInstrumentation = w.Instrumentation ?? 0;
        WeightLyrical = w.Lyrical ?? 0;
        WeightProduction = w.Production ?? 0;
    }

    /// <summary>Saves the dynamic configuration (creating the playlist when new) and starts generation.</summary>
    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GeneratePlaylistAsync()
    {
        StatusMessage = "Saving…";
        int playlistId;
        // In remote mode the host stores the configuration and returns the id; no local context is
        // opened.
        if (_remoteClient is not null)
            playlistId = await SaveToHostAsync(_remoteClient);
        else await using (var db = await _contextFactory.CreateDbContextAsync())
        {
            Playlist playlist;
            if (_playlistId is int id)
            {
                // SingleAsync throws if the edited playlist no longer exists. A playlist without a
                // configuration gets a new one, version 1.
                playlist = await db.Playlists.Include(p => p.DynamicConfig).ThenInclude(c => c!.Seeds)
                    .SingleAsync(p => p.Id == id);
                playlist.DynamicConfig ??= new DynamicPlaylistConfig { AlgorithmVersion = 1 };
                // The old seed rows are marked for deletion because ApplyTo assigns a fresh seed
                // list of new entities.
                db.DynamicPlaylistSeeds.RemoveRange(playlist.DynamicConfig.Seeds);
                playlist.UpdatedAt = DateTime.UtcNow;
                // Cleared together with the seed replacement, so the saved configuration carries
                // no generation time from before this edit.
                playlist.DynamicConfig.LastGeneratedAt = null;
            }
            else
            {
                // A new playlist is created as "dynamic" with auto-grow on, and its configuration
                // starts at algorithm version 1.
                playlist = new Playlist
                {
                    PlaylistType = "dynamic",
                    CanAutoGrow = true,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    DynamicConfig = new DynamicPlaylistConfig { AlgorithmVersion = 1 }
                };
                db.Playlists.Add(playlist);
            }

            ApplyTo(playlist);
            await db.SaveChangesAsync();
            // The id is read only after SaveChangesAsync, once a newly added row has its key.
            playlistId = playlist.Id;
        }

        var start = await _generationService.StartGenerationAsync(playlistId);
        // An AlreadyRunning start only changes the status text; the event below is still raised.
        StatusMessage = start.Status == PlaylistGenerationStartStatus.AlreadyRunning
            ? "Another playlist is still generating; this one starts when asked again."
            : "Generating…";
        PlaylistGenerated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Remote mode: the configuration saved as the host's playlist (created when new); returns its id.</summary>
    private async Task<int> SaveToHostAsync(RemoteClient client)
    {
        // This Playlist is only a carrier, so ApplyTo's field mapping is shared with the local
        // path. Id 0 stands for a new playlist.
        var playlist = new Playlist { Id = _playlistId ?? 0, DynamicConfig = new DynamicPlaylistConfig() };
        ApplyTo(playlist);
        // The host's tag filter support is checked again at save time and passed to the mapper
        // that builds the settings.
        var settings = RemoteDynamicPlaylistMapper.ToSettings(playlist, await HostTagFilterSupport.IsSupportedAsync(client));
        if (_playlistId is not int id)
            return (await client.CreateDynamicPlaylistAsync(settings))!.PlaylistId;
        await client.UpdateDynamicPlaylistSettingsAsync(id, settings);
        return id;
    }

    private void ApplyTo(Playlist playlist)
    {
        // Both callers create DynamicConfig before calling, which the null-forgiving access below
        // relies on.
        playlist.Name = PlaylistName.Trim();
        playlist.MaxTrackCount = ResultLimit;
        var c = playlist.DynamicConfig!;
        c.ResultLimit = ResultLimit;
        c.MinSimilarityThreshold = MinSimilarityThreshold;
        c.RequireTopTracksOnly = RequireTopTracksOnly;
        c.ExcludeLiveTracks = ExcludeLiveTracks;
        c.GenerateAiPlaylistNotes = GenerateAiPlaylistNotes;
        c.AiMatchingMode = AiMatchingMode is "Off" or "Assist" or "Review" ? AiMatchingMode : "Assist";
        c.RequiredGenres = ToStored(RequiredGenresText);
        c.RequiredMoods = ToStored(RequiredMoodsText);
        (c.ExcludedGenres, c.ExcludedMoods, c.ExcludedThemes, c.ExcludedInstruments) =
            (ToStored(ExcludedGenres), ToStored(ExcludedMoods), ToStored(ExcludedThemes), ToStored(ExcludedInstruments));
        (c.RequiredSubgenres, c.ExcludedSubgenres, c.RequiredThemes, c.RequiredInstruments) =
            (ToStored(RequiredSubgenres), ToStored(ExcludedSubgenres), ToStored(RequiredThemes), ToStored(RequiredInstruments));
        (c.RequiredVocalTypes, c.RequiredProductionStyles, c.RequiredLanguage) =
            (ToStored(RequiredVocalTypes), ToStored(RequiredProductionStyles), RequiredLanguage);
        (c.EraStartYear, c.EraEndYear) = (EraStartYear, EraEndYear);
        (c.WeightGenre, c.WeightSubgenre, c.WeightTone, c.WeightMood, c.WeightVocal) =
            (WeightGenre, WeightSubgenre, WeightTone, WeightMood, WeightVocal);
        (c.WeightEra, c.WeightTempo, c.WeightInstrumentation, c.WeightLyrical, c.WeightProduction) =
            (WeightEra, WeightTempo, WeightInstrumentation, WeightLyrical, WeightProduction);
        // Seeds are copied in list order as new entities. Labels are not stored; loading rebuilds
        // them from the track or the value.
        c.Seeds = Seeds.Select(s => new DynamicPlaylistSeed
        {
            SeedType = s.SeedType,
            SeedValue = s.SeedValue,
            SeedTrackId = s.TrackId
        }).ToList();
    }

    private void NotifySeedsChanged()
    {
        // The filtered seed views must be announced by name because they are not observable
        // collections themselves.
        OnPropertyChanged(nameof(ArtistSeeds));
        OnPropertyChanged(nameof(TrackSeeds));
        OnPropertyChanged(nameof(GenreSeeds));
        OnPropertyChanged(nameof(MoodSeeds));
        FollowSeeds();
    }

    /// <summary>
    /// Turning a restriction on copies the seeds into the required list at once. Turning it off
    /// leaves the last copied text in place.
    /// </summary>
    partial void OnRestrictToSeedGenresChanged(bool value) => FollowSeeds();
    partial void OnRestrictToSeedMoodsChanged(bool value) => FollowSeeds();

    /// <summary>While restricted, the required genres (moods) are the genre (mood) seeds.</summary>
    private void FollowSeeds()
    {
        // This overwrites whatever the user typed into the required genres or moods while the
        // restriction is on.
        if (RestrictToSeedGenres)
            RequiredGenresText = ToText(SeedList(GenreSeeds));
        if (RestrictToSeedMoods)
            RequiredMoodsText = ToText(SeedList(MoodSeeds));
    }

    /// <summary>
    /// Joins the seed values with "|" in seed order and normalises the result through ToStored. For
    /// example, seeds "jazz" and "soul" are joined to "jazz|soul" before normalising.
    /// </summary>
    private static string? SeedList(IEnumerable<SeedItemViewModel> seeds) =>
        ToStored(string.Join('|', seeds.Select(s => s.SeedValue)));

    /// <summary>
    /// Asks the AI provider to read the description and fills the name (when empty), the seeds, the
    /// filters and the weights from its plan.
    /// </summary>
    [RelayCommand]
    private async Task InterpretPromptAsync()
    {
        // A blank prompt does nothing and leaves the status unchanged.
        if (string.IsNullOrWhiteSpace(PromptText))
            return;
        // The finally block resets this flag even when the service throws; the exception itself
        // still propagates.
        IsInterpreting = true;
        InterpretationStatus = "Interpreting…";
        try
        {
            var result = await _promptService.InterpretAsync(PromptText.Trim());
            // Without a grounded plan, the form is left untouched and only the provider's message,
            // or a fixed fallback, is shown.
            if (result?.GroundedResponse is not { } plan)
            {
                InterpretationStatus = result?.Message ?? "The AI provider gave no usable interpretation.";
                return;
            }
            // A name the user already entered is kept; only an empty name takes the suggestion.
            if (string.IsNullOrWhiteSpace(PlaylistName))
                PlaylistName = plan.SuggestedName;
            // The plan's seeds replace all existing ones, including track seeds. Each carries its
            // value as both label and value, with no track id.
            Seeds.Clear();
            foreach (var seed in plan.Seeds)
                Seeds.Add(new SeedItemViewModel(seed.SeedType, seed.Value, seed.Value));
            // Formats each of the plan's tag lists as form text.
            string Text(IReadOnlyList<string> values) => RequiredTagList.Format(values);
            (RequiredGenresText, RequiredMoodsText) = (Text(plan.RequiredGenres), Text(plan.RequiredMoods));
            (ExcludedGenres, ExcludedMoods, ExcludedThemes, ExcludedInstruments) =
                (Text(plan.ExcludedGenres), Text(plan.ExcludedMoods), Text(plan.ExcludedThemes), Text(plan.ExcludedInstruments));
            (RequiredSubgenres, ExcludedSubgenres, RequiredThemes, RequiredInstruments) =
                (Text(plan.RequiredSubgenres), Text(plan.ExcludedSubgenres), Text(plan.RequiredThemes), Text(plan.RequiredInstruments));
            (RequiredVocalTypes, RequiredProductionStyles, RequiredLanguage) =
                (Text(plan.RequiredVocalTypes), Text(plan.RequiredProductionStyles), plan.RequiredLanguage);
            (EraStartYear, EraEndYear) = (plan.EraStartYear, plan.EraEndYear);
            // A null in the plan keeps the current setting. The language and era years above are
            // assigned directly, so a null there clears them.
            RequireTopTracksOnly = plan.RequireTopTracksOnly ?? RequireTopTracksOnly;
            ExcludeLiveTracks = plan.ExcludeLiveTracks ?? ExcludeLiveTracks;
            ResultLimit = plan.ResultLimit ?? ResultLimit;
            MinSimilarityThreshold = plan.MinSimilarityThreshold ?? MinSimilarityThreshold;
            // Each weight falls back to its current value when the plan leaves it null, so a
            // partial weight set changes only the weights it names.
            if (plan.Weights is { } w)
            {
                (WeightGenre, WeightSubgenre, WeightTone, WeightMood, WeightVocal) =
                    (w.Genre ?? WeightGenre, w.Subgenre ?? WeightSubgenre, w.Tone ?? WeightTone, w.Mood ?? WeightMood, w.Vocal ?? WeightVocal);
                (WeightEra, WeightTempo, WeightInstrumentation, WeightLyrical, WeightProduction) =
                    (w.Era ?? WeightEra, w.Tempo ?? WeightTempo, w.Instrumentation ?? WeightInstrumentation, w.Lyrical ?? WeightLyrical, w.Production ?? WeightProduction);
            }
            // Runs after the required texts are set, so an active restriction replaces the plan's
            // required genres or moods with the new seed list.
            NotifySeedsChanged();
            // On success the plan's own interpretation text replaces the "Interpreting…" status.
            InterpretationStatus = plan.Interpretation;
        }
        finally
        {
            IsInterpreting = false;
        }
    }

    /// <summary>A stored "|"-separated list as the form shows it (Presentation's RequiredTagList).</summary>
    private static string ToText(string? stored) => RequiredTagList.TextFromStored(stored);

    /// <summary>The form's text as the "|"-separated list the generator's filters read; blank text stores nothing.</summary>
    private static string? ToStored(string? text) => RequiredTagList.StoredFromText(text ?? string.Empty);
}
