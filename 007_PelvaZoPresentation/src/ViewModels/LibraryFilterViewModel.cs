/*
 * Holds the library filter panel's state: seven chip axes (genre, subgenre, mood, theme,
 * instrument, vocal type, production style) plus era range, minimum rating and unplayed-only
 * flags. Chip values come from the browse service and are added on the UI thread through the
 * dispatcher, while presets are saved, deleted and listed through the preset service. Any change
 * to a chip, a scalar filter or an applied preset raises FilterChanged and refreshes
 * ActiveFilterCount and HasActiveFilters, which are computed by building a fresh LibraryFilter.
 * InitializeAsync must run first, because presets only set states on chips that already exist.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Services.LibraryBrowsing;

namespace PelvaZo.Presentation.ViewModels;

public partial class LibraryFilterViewModel(
    ILibraryBrowseService browseService,
    FilterPresetService presetService,
    IUiDispatcher dispatcher) : ObservableObject
{
    private readonly ILibraryBrowseService _browseService = browseService;
    private readonly FilterPresetService _presetService = presetService;
    private readonly IUiDispatcher _dispatcher = dispatcher;

    // Chip collections — one per filter axis
    public ObservableCollection<FilterChipViewModel> GenreChips { get; } = [];
    public ObservableCollection<FilterChipViewModel> SubgenreChips { get; } = [];
    public ObservableCollection<FilterChipViewModel> MoodChips { get; } = [];
    public ObservableCollection<FilterChipViewModel> ThemeChips { get; } = [];
    public ObservableCollection<FilterChipViewModel> InstrumentChips { get; } = [];
    public ObservableCollection<FilterChipViewModel> VocalTypeChips { get; } = [];
    public ObservableCollection<FilterChipViewModel> ProductionStyleChips { get; } = [];

    // Preset management
    public ObservableCollection<FilterPreset> Presets { get; } = [];
    /// <summary>
    /// Setting this applies the preset's filter through OnSelectedPresetChanged; setting it to null
    /// changes nothing.
    /// </summary>
    [ObservableProperty] private FilterPreset? selectedPreset;
    [ObservableProperty] private string presetName = string.Empty;

    // Era filter
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveFilterCount))]
    [NotifyPropertyChangedFor(nameof(HasActiveFilters))]
    private int eraMin = 1950;

    /// <summary>
    /// The 1950–2030 defaults are repeated in ClearAll and in ApplyFilter's fallback, so all three
    /// must stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveFilterCount))]
    [NotifyPropertyChangedFor(nameof(HasActiveFilters))]
    private int eraMax = 2030;

    /// <summary>
    /// Passed into BuildFilter with EraMin and EraMax, so it decides whether the era bounds take
    /// part in the built filter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveFilterCount))]
    [NotifyPropertyChangedFor(nameof(HasActiveFilters))]
    private bool eraFilterEnabled;

    // Rating + play-state filters
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveFilterCount))]
    [NotifyPropertyChangedFor(nameof(HasActiveFilters))]
    private int? minRating;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveFilterCount))]
    [NotifyPropertyChangedFor(nameof(HasActiveFilters))]
    private bool unplayedOnly;

    [ObservableProperty] private bool isFilterPanelVisible;

    // Computed aggregate count for header badge display.
    public int ActiveFilterCount => BuildFilter().ActiveFilterCount;
    /// <summary>
    /// Each read goes through ActiveFilterCount and so runs a full BuildFilter over every chip
    /// collection.
    /// </summary>
    public bool HasActiveFilters => ActiveFilterCount > 0;

    // Event to notify parent view model that filters changed
    public event EventHandler? FilterChanged;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Chips load before any preset is applied, since ApplyFilter can only set states on chips
        // already in the collections.
        await LoadChipsAsync(cancellationToken);
        await LoadPresetsAsync(cancellationToken);
        await ApplyDefaultPresetIfExistsAsync(cancellationToken);
    }

    private async Task ApplyDefaultPresetIfExistsAsync(CancellationToken ct)
    {
        // A null result leaves every filter at its initial value.
        var defaultPreset = await _presetService.GetDefaultPresetAsync(ct);
        if (defaultPreset is not null)
        {
            ApplyFilter(defaultPreset.Filter);
        }
    }

    private async Task LoadChipsAsync(CancellationToken cancellationToken)
    {
        // Load all dimensions in parallel. Each task marshals its own collection
        // mutation onto the UI thread inside LoadChipDimensionAsync.
        var tasks = new[]
        {
            LoadChipDimensionAsync("genre", GenreChips, cancellationToken),
            LoadChipDimensionAsync("subgenre", SubgenreChips, cancellationToken),
            LoadChipDimensionAsync("mood", MoodChips, cancellationToken),
            LoadChipDimensionAsync("theme", ThemeChips, cancellationToken),
            LoadChipDimensionAsync("instrument", InstrumentChips, cancellationToken),
            LoadChipDimensionAsync("vocaltype", VocalTypeChips, cancellationToken),
            LoadChipDimensionAsync("productionstyle", ProductionStyleChips, cancellationToken)
        };

        // If one dimension fails, WhenAll still waits for the rest and then throws, so
        // InitializeAsync stops before loading presets.
        await Task.WhenAll(tasks);
    }

    private async Task LoadChipDimensionAsync(
        string dimension,
        ObservableCollection<FilterChipViewModel> chips,
        CancellationToken ct)
    {
        // Fetched before dispatching, so only the collection update runs on the UI thread.
        var values = await _browseService.GetAvailableValuesAsync(dimension, ct);

        // Marshal collection mutations onto the UI thread
        await _dispatcher.InvokeAsync(() =>
        {
            // Clearing first makes a reload replace the chips instead of adding duplicates.
            chips.Clear();

            foreach (var value in values)
            {
                var chip = new FilterChipViewModel(value);

                // Wire chip state change to notify parent
                chip.StateChanged += (_, _) => OnChipStateChanged();

                chips.Add(chip);
            }
        });
    }

    /// <summary>
    /// Chip changes don't pass through this view model's generated setters, so the computed
    /// properties must be raised by hand here.
    /// </summary>
    private void OnChipStateChanged()
    {
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Public, so a FilterChanged listener can pull the current snapshot; era bounds are passed
    /// even when EraFilterEnabled is false.
    /// </summary>
    public LibraryFilter BuildFilter() => LibraryFilterBuilder.Build(
        GenreChips, SubgenreChips, MoodChips, ThemeChips,
        InstrumentChips, VocalTypeChips, ProductionStyleChips,
        EraFilterEnabled, EraMin, EraMax,
        MinRating, UnplayedOnly);

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private void ClearAll()
    {
        // Walks all seven axes as one sequence, so every chip is reset whatever its axis.
        foreach (var chip in GenreChips.Concat(SubgenreChips).Concat(MoodChips)
                                       .Concat(ThemeChips).Concat(InstrumentChips)
                                       .Concat(VocalTypeChips).Concat(ProductionStyleChips))
        {
            chip.Reset();
        }

        // Each setter whose value actually changes also raises FilterChanged through its partial
        // hook, so listeners may be notified several times before the final raise below.
        EraFilterEnabled = false;
        EraMin = 1950;
        EraMax = 2030;
        MinRating = null;
        UnplayedOnly = false;

        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task SavePresetAsync()
    {
        // A blank or whitespace-only name is ignored silently, and the typed text is kept.
        if (string.IsNullOrWhiteSpace(PresetName))
        {
            return;
        }

        // BuildFilter captures the filter as it stands at save time, not when the preset is later
        // applied.
        await _presetService.SavePresetAsync(PresetName, BuildFilter(), Presets.Count);

        // Reached only after the save completes, so the name stays in place if the save throws.
        PresetName = string.Empty;
        await LoadPresetsAsync();
    }

    [RelayCommand]
    private async Task DeletePresetAsync(FilterPreset? preset)
    {
        if (preset is null)
        {
            return;
        }

        // The list is reloaded from the service instead of being edited locally, so Presets
        // mirrors what the service returns.
        await _presetService.DeletePresetAsync(preset.Id);
        await LoadPresetsAsync();
    }

    [RelayCommand]
    private void LoadPreset(FilterPreset? preset)
    {
        if (preset is null)
        {
            return;
        }

        // Applies the filter without changing SelectedPreset.
        ApplyFilter(preset.Filter);
    }

    [RelayCommand]
    private async Task SetDefaultPresetAsync(FilterPreset? preset)
    {
        if (preset is null)
        {
            return;
        }

        // The reload lets the collection show the preset data as stored after the default changes.
        await _presetService.SetDefaultAsync(preset.Id);
        await LoadPresetsAsync();
    }

    // ── State helpers ───────────────────────────────────────────────────────

    // Applies the preset's filter whenever a preset becomes selected.
    partial void OnSelectedPresetChanged(FilterPreset? value)
    {
        // The generated setter only calls this when the value changes, so selecting the preset
        // already selected does not reapply it; LoadPreset does.
        if (value is not null)
        {
            ApplyFilter(value.Filter);
        }
    }

    // Era/rating/play-state setters emit FilterChanged so the parent picks up
    // changes that do not come through a chip.
    partial void OnEraFilterEnabledChanged(bool value) => FilterChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Like the other hooks here, this runs only when the new value differs from the old one.
    /// </summary>
    partial void OnEraMinChanged(int value) => FilterChanged?.Invoke(this, EventArgs.Empty);
    partial void OnEraMaxChanged(int value) => FilterChanged?.Invoke(this, EventArgs.Empty);
    partial void OnMinRatingChanged(int? value) => FilterChanged?.Invoke(this, EventArgs.Empty);
    partial void OnUnplayedOnlyChanged(bool value) => FilterChanged?.Invoke(this, EventArgs.Empty);

    private void ApplyFilter(LibraryFilter filter)
    {
        FilterChipStateApplier.Apply(GenreChips, filter.RequiredGenres, filter.ExcludedGenres);
        FilterChipStateApplier.Apply(SubgenreChips, filter.RequiredSubgenres, filter.ExcludedSubgenres);
        FilterChipStateApplier.Apply(MoodChips, filter.RequiredMoods, filter.ExcludedMoods);
        FilterChipStateApplier.Apply(ThemeChips, filter.RequiredThemes, filter.ExcludedThemes);
        FilterChipStateApplier.Apply(InstrumentChips, filter.RequiredInstruments, filter.ExcludedInstruments);
        // The last two axes are given an empty exclusion collection, since only their required
        // values are read from the filter.
        FilterChipStateApplier.Apply(VocalTypeChips, filter.RequiredVocalTypes, []);
        FilterChipStateApplier.Apply(ProductionStyleChips, filter.RequiredProductionStyles, []);

        // A null EraRange means no era filter: it disables the filter and restores 1950–2030. A
        // range of 1970–1989 enables it and sets those bounds.
        EraFilterEnabled = filter.EraRange is not null;
        EraMin = filter.EraRange?.Min ?? 1950;
        EraMax = filter.EraRange?.Max ?? 2030;

        // These assignments each raise FilterChanged through their hooks, before the final raise
        // at the end.
        MinRating = filter.MinRating;
        UnplayedOnly = filter.UnplayedOnly;

        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadPresetsAsync(CancellationToken cancellationToken = default)
    {
        // Unlike the chip load, the token is not passed to the service here.
        var presets = await _presetService.GetPresetsAsync();

        await _dispatcher.InvokeAsync(() =>
        {
            // The whole collection is rebuilt on the UI thread, so its order is whatever the
            // service returns.
            Presets.Clear();

            foreach (var preset in presets)
            {
                Presets.Add(preset);
            }
        });
    }
}
