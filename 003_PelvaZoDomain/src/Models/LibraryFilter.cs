namespace PelvaZo.Domain.Models;

/// <summary>
/// Filter on the library. Required values combine with AND, excluded values drop a track that
/// carries any of them; lists are never null, and null ranges or rating apply no limit.
/// </summary>
public sealed record LibraryFilter
{
    public static LibraryFilter Empty { get; } = new();

    public IReadOnlyList<string> RequiredGenres { get; init; } = [];
    public IReadOnlyList<string> ExcludedGenres { get; init; } = [];
    public IReadOnlyList<string> RequiredSubgenres { get; init; } = [];
    public IReadOnlyList<string> ExcludedSubgenres { get; init; } = [];
    public IReadOnlyList<string> RequiredMoods { get; init; } = [];
    public IReadOnlyList<string> ExcludedMoods { get; init; } = [];
    public IReadOnlyList<string> RequiredThemes { get; init; } = [];
    public IReadOnlyList<string> ExcludedThemes { get; init; } = [];
    public IReadOnlyList<string> RequiredTags { get; init; } = [];
    public IReadOnlyList<string> ExcludedTags { get; init; } = [];
    public IReadOnlyList<string> RequiredInstruments { get; init; } = [];
    public IReadOnlyList<string> ExcludedInstruments { get; init; } = [];
    public IReadOnlyList<string> RequiredVocalTypes { get; init; } = [];
    public IReadOnlyList<string> RequiredProductionStyles { get; init; } = [];
    public RangeValue? EraRange { get; init; }
    public int? MinRating { get; init; }
    public RangeValue? PlayCountRange { get; init; }
    public bool UnplayedOnly { get; init; }

    /// <summary>
    /// True when the filter would keep every track.
    /// </summary>
    /// <summary>
    /// Chosen values plus each set range, rating or unplayed flag, as the filter badge counts them.
    /// </summary>
    public int ActiveFilterCount =>
        RequiredGenres.Count + ExcludedGenres.Count + RequiredSubgenres.Count + ExcludedSubgenres.Count +
        RequiredMoods.Count + ExcludedMoods.Count + RequiredThemes.Count + ExcludedThemes.Count +
        RequiredTags.Count + ExcludedTags.Count + RequiredInstruments.Count + ExcludedInstruments.Count +
        RequiredVocalTypes.Count + RequiredProductionStyles.Count +
        (EraRange is null ? 0 : 1) + (MinRating is null ? 0 : 1) + (PlayCountRange is null ? 0 : 1) + (UnplayedOnly ? 1 : 0);

    public bool IsEmpty =>
        RequiredGenres.Count == 0 && ExcludedGenres.Count == 0 &&
        RequiredSubgenres.Count == 0 && ExcludedSubgenres.Count == 0 &&
        RequiredMoods.Count == 0 && ExcludedMoods.Count == 0 &&
        RequiredThemes.Count == 0 && ExcludedThemes.Count == 0 &&
        RequiredTags.Count == 0 && ExcludedTags.Count == 0 &&
        RequiredInstruments.Count == 0 && ExcludedInstruments.Count == 0 &&
        RequiredVocalTypes.Count == 0 && RequiredProductionStyles.Count == 0 &&
        EraRange is null && MinRating is null && PlayCountRange is null && !UnplayedOnly;
}
