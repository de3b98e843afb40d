/*
 * Turns a dynamic playlist config's pipe-separated tag lists into hard pass/fail filters on
 * tracks. The constructor parses each non-empty list into a case-insensitive set, paired with a
 * selector that reads the matching values off a track. Allows then needs every required set to
 * match at least one track value and no excluded set to match any. The lists are filled only in
 * the constructor, so a changed config needs a new instance.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Hard pre-filters over a dynamic playlist's required/excluded genre, mood, theme,
/// instrument/subgenre, vocal-type and production-style lists.
/// Required lists use OR semantics (at least one match); excluded lists use NOT.
/// Vocal-type and production-style only ever shape the pool, never scoring.
/// </summary>
internal sealed class TagConstraints
{
    private readonly List<(HashSet<string> Values, Func<Track, IEnumerable<string>> TrackValues)> _required = [];
    private readonly List<(HashSet<string> Values, Func<Track, IEnumerable<string>> TrackValues)> _excluded = [];

    public TagConstraints(DynamicPlaylistConfig config)
    {
        Add(_required, config.RequiredGenres, Genres);
        Add(_required, config.RequiredMoods, Moods);
        Add(_excluded, config.ExcludedGenres, Genres);
        Add(_excluded, config.ExcludedMoods, Moods);
        Add(_excluded, config.ExcludedThemes, Themes);
        Add(_excluded, config.ExcludedInstruments, Instruments);
        // With LegacyTagFiltersPending set, only genre and mood requirements and the genre, mood,
        // theme and instrument exclusions apply.
        if (config.LegacyTagFiltersPending)
            return;

        Add(_required, config.RequiredSubgenres, Subgenres);
        Add(_required, config.RequiredThemes, Themes);
        Add(_required, config.RequiredInstruments, Instruments);
        // A track with a null or empty vocal style yields no values, so it fails whenever this
        // requirement is configured.
        Add(_required, config.RequiredVocalTypes, t => t.VocalCharacteristics?.VocalStyle is { Length: > 0 } v ? [v] : []);
        Add(_required, config.RequiredProductionStyles, t => t.ProductionStyle?.ProductionStyle is { Length: > 0 } p ? [p] : []);
        Add(_excluded, config.ExcludedSubgenres, Subgenres);
    }

    /// <summary>
    /// With no constraints every track passes; with required genres "rock|jazz" and excluded moods
    /// "sad", a rock track tagged "Sad" is rejected because matching ignores case.
    /// </summary>
    public bool Allows(Track track)
        => _required.All(constraint => HasAny(track, constraint.Values, constraint.TrackValues))
           && !_excluded.Any(constraint => HasAny(track, constraint.Values, constraint.TrackValues));

    private static bool HasAny(Track track, HashSet<string> values, Func<Track, IEnumerable<string>> trackValues)
        => trackValues(track).Any(value => value is not null && values.Contains(value));

    private static void Add(
        List<(HashSet<string> Values, Func<Track, IEnumerable<string>> TrackValues)> constraints,
        string pipeSeparated,
        Func<Track, IEnumerable<string>> trackValues)
    {
        // A null string counts as empty; " rock || Jazz " gives {rock, Jazz}, and an all-blank
        // list adds no constraint.
        var values = (pipeSeparated ?? string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (values.Count > 0)
            constraints.Add((values, trackValues));
    }

    private static IEnumerable<string> Genres(Track track) => track.Genres.Select(g => g.Genre);
    private static IEnumerable<string> Subgenres(Track track) => track.Subgenres.Select(s => s.Subgenre);
    private static IEnumerable<string> Moods(Track track) => track.Moods.Select(m => m.Mood);
    private static IEnumerable<string> Themes(Track track) => track.Themes.Select(t => t.Theme);
    private static IEnumerable<string> Instruments(Track track) => track.Instruments.Select(i => i.Instrument);
}
