using System.Text;
using System.Text.RegularExpressions;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Turns a dynamic playlist's seeds into the <see cref="SeedProfile"/> the scorers compare
/// candidates against. Track seeds are explicit; artist, genre, subgenre and mood seeds stand for
/// the library tracks that carry that value.
/// </summary>
public sealed class SeedProfileBuilder
{
    /// <summary>Artist, genre and mood seeds each contribute at most this many tracks.</summary>
    private const int TracksPerValueSeed = 25;

    private static readonly Regex FeaturingPattern = new(
        @"\s+(feat\.?|ft\.?|featuring)\s+.*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly ITagNormalizationService? _tagNormalization;

    public SeedProfileBuilder(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        ITagNormalizationService? tagNormalization = null)
    {
        _contextFactory = contextFactory;
        _tagNormalization = tagNormalization;
    }

    /// <summary>
    /// Loads the tracks behind the config's seeds and builds the profile, with per-artist
    /// profiles. A seed that matches nothing in the library adds nothing.
    /// </summary>
    public async Task<SeedProfile> BuildAsync(DynamicPlaylistConfig config, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var explicitIds = config.Seeds
            .Where(s => s.SeedTrackId != null && string.Equals(s.SeedType, "track", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.SeedTrackId!.Value)
            .ToHashSet();
        var ids = new HashSet<int>(explicitIds);

        foreach (var seed in config.Seeds)
        {
            var value = seed.SeedValue?.Trim();
            IQueryable<Track>? matches = seed.SeedType.ToLowerInvariant() switch
            {
                "artist" when !string.IsNullOrEmpty(value) =>
                    db.Tracks.Where(t => t.Artist != null && t.Artist.ToLower() == value.ToLower()),
                "genre" when !string.IsNullOrEmpty(value) =>
                    db.Tracks.Where(t => t.Genres.Any(g => g.Genre.ToLower() == value.ToLower())),
                "subgenre" when !string.IsNullOrEmpty(value) =>
                    db.Tracks.Where(t => t.Subgenres.Any(g => g.Subgenre.ToLower() == value.ToLower())),
                "mood" when !string.IsNullOrEmpty(value) =>
                    db.Tracks.Where(t => t.Moods.Any(m => m.Mood.ToLower() == value.ToLower())),
                _ => null
            };
            // An artist seed saved with a track id (the artist's most-played track) still stands
            // for the whole artist.
            if (seed.SeedTrackId is int trackId && !explicitIds.Contains(trackId))
                ids.Add(trackId);
            if (matches is null)
                continue;
            ids.UnionWith(await matches.Where(t => !t.IsHidden)
                .OrderByDescending(t => t.PlayCount).ThenBy(t => t.Id)
                .Select(t => t.Id).Take(TracksPerValueSeed).ToListAsync(ct));
        }

        var tracks = await WithTags(db.Tracks.AsNoTracking()).Where(t => ids.Contains(t.Id)).ToListAsync(ct);
        return BuildFromTracks(tracks, explicitIds, _tagNormalization, true);
    }

    /// <summary>Includes every tag collection the scorers read.</summary>
    internal static IQueryable<Track> WithTags(IQueryable<Track> tracks) => tracks
        .AsSplitQuery()
        .Include(t => t.Genres)
        .Include(t => t.Subgenres)
        .Include(t => t.Moods)
        .Include(t => t.Themes)
        .Include(t => t.Instruments)
        .Include(t => t.VocalCharacteristics)
        .Include(t => t.ProductionStyle);

    /// <summary>
    /// Averages the numeric features (0-100 track values become 0-1) and turns each tag dimension
    /// into a weight per tag: the tag's summed confidence divided by the number of seed tracks, so
    /// a tag every seed carries at confidence 80 weighs 80, and one half of them carry weighs 40.
    /// Genre, subgenre and mood tags are normalized first when a normalization service is given.
    /// </summary>
    public static SeedProfile BuildFromTracks(
        IReadOnlyList<Track> tracks,
        IReadOnlyCollection<int>? explicitSeedTrackIds,
        ITagNormalizationService? tagNormalization,
        bool includeArtistProfiles)
    {
        string Norm(string value, string type) => tagNormalization?.Normalize(value, type) ?? value;

        var profile = new SeedProfile
        {
            AvgBpm = Average(tracks, t => t.Bpm),
            AvgEnergyLevel = Average(tracks, t => t.EnergyLevel) / 100.0,
            AvgBrightness = Average(tracks, t => t.Brightness) / 100.0,
            AvgWarmth = Average(tracks, t => t.Warmth) / 100.0,
            AvgDistortionLevel = Average(tracks, t => t.DistortionLevel) / 100.0,
            AvgDynamicRange = Average(tracks, t => t.DynamicRange) / 100.0,
            AvgVocalProminence = Average(tracks, t => t.VocalProminence ?? t.VocalCharacteristics?.VocalProminence) / 100.0,
            AvgYear = Average(tracks, t => t.Year),
            AvgProductionQuality = Average(tracks, t => t.ProductionStyle?.ProductionQuality) / 100.0,
            GenreWeights = Weights(tracks, t => t.Genres.Select(g => (Norm(g.Genre, "genre"), g.Confidence))),
            SubgenreWeights = Weights(tracks, t => t.Subgenres.Select(s => (Norm(s.Subgenre, "subgenre"), s.Confidence))),
            MoodWeights = Weights(tracks, t => t.Moods.Select(m => (Norm(m.Mood, "mood"), m.Confidence))),
            ThemeWeights = Weights(tracks, t => t.Themes.Select(x => (x.Theme, x.Confidence))),
            InstrumentWeights = Weights(tracks, t => t.Instruments.Select(i => (i.Instrument, i.Confidence))),
            DominantVocalGender = Dominant(tracks, t => t.VocalCharacteristics?.VocalGender),
            DominantVocalStyle = Dominant(tracks, t => t.VocalCharacteristics?.VocalStyle),
            DominantProductionStyle = Dominant(tracks, t => t.ProductionStyle?.ProductionStyle),
            SeedTrackIds = tracks.Select(t => t.Id).ToHashSet(),
            ExplicitSeedTrackIds = (explicitSeedTrackIds ?? []).ToHashSet(),
        };

        if (!includeArtistProfiles)
            return profile;

        var artists = tracks
            .GroupBy(t => NormalizeArtistName(t.Artist), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key.Length > 0)
            .ToDictionary(
                g => g.Key,
                g => BuildFromTracks(g.ToList(), null, tagNormalization, false),
                StringComparer.OrdinalIgnoreCase);
        return profile with { ArtistProfiles = artists };
    }

    /// <summary>
    /// The key artist names are compared by: trimmed, lowercased, width-folded, featured artists
    /// dropped and whitespace collapsed, so "Grit Ridge feat. Ana" and "grit  ridge" agree.
    /// Null or blank gives an empty string.
    /// </summary>
    public static string NormalizeArtistName(string? artist)
    {
        if (string.IsNullOrWhiteSpace(artist))
            return string.Empty;
        var name = FeaturingPattern.Replace(artist.Normalize(NormalizationForm.FormKC).Trim(), string.Empty);
        return string.Join(' ', name.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    private static double? Average(IReadOnlyList<Track> tracks, Func<Track, int?> value)
    {
        var values = tracks.Select(value).Where(v => v.HasValue).Select(v => (double)v!.Value).ToList();
        return values.Count == 0 ? null : values.Average();
    }

    private static IReadOnlyDictionary<string, double> Weights(
        IReadOnlyList<Track> tracks, Func<Track, IEnumerable<(string Tag, int Confidence)>> tags)
    {
        var weights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (tracks.Count == 0)
            return weights;
        foreach (var track in tracks)
        {
            // A tag listed twice on one track (say from two sources) counts once, at its highest
            // confidence.
            foreach (var group in tags(track).Where(x => !string.IsNullOrWhiteSpace(x.Tag))
                         .GroupBy(x => x.Tag.Trim(), StringComparer.OrdinalIgnoreCase))
                weights[group.Key] = weights.GetValueOrDefault(group.Key) + group.Max(x => x.Confidence);
        }
        foreach (var key in weights.Keys.ToList())
            weights[key] /= tracks.Count;
        return weights;
    }

    private static string? Dominant(IReadOnlyList<Track> tracks, Func<Track, string?> value) => tracks
        .Select(value)
        .Where(v => !string.IsNullOrWhiteSpace(v))
        .GroupBy(v => v!, StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.Key)
        .FirstOrDefault();
}
