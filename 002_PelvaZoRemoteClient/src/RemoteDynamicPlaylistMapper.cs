using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

/// <summary>
/// A dynamic playlist's configuration as the host's settings routes carry it, for the dynamic
/// playlist dialogs in Remote mode: read into the domain model, and sent back.
/// </summary>
public static class RemoteDynamicPlaylistMapper
{
    /// <summary>
    /// The host's playlist with its dynamic configuration, its seed tracks read through the
    /// (remote) browse service; null when the host has no dynamic playlist of that id.
    /// </summary>
    public static async Task<Playlist?> ReadAsync(RemoteClient client, ILibraryBrowseService browse, int playlistId)
    {
        if (await client.GetDynamicPlaylistSettingsAsync(playlistId).ConfigureAwait(false) is not { } s)
            return null;
        var config = new DynamicPlaylistConfig
        {
            PlaylistId = s.PlaylistId,
            ResultLimit = s.ResultLimit,
            MinSimilarityThreshold = s.MinSimilarityThreshold,
            RequireTopTracksOnly = s.RequireTopTracksOnly,
            ExcludeLiveTracks = s.ExcludeLiveTracks,
            GenerateAiPlaylistNotes = s.GenerateAiPlaylistNotes,
            AiMatchingMode = s.AiMatchingMode ?? "Assist",
            RequiredGenres = s.RequiredGenres,
            RequiredMoods = s.RequiredMoods,
            WeightGenre = s.WeightGenre,
            WeightSubgenre = s.WeightSubgenre,
            WeightTone = s.WeightTone,
            WeightMood = s.WeightMood,
            WeightVocal = s.WeightVocal,
            WeightEra = s.WeightEra,
            WeightTempo = s.WeightTempo,
            WeightInstrumentation = s.WeightInstrumentation,
            WeightLyrical = s.WeightLyrical,
            WeightProduction = s.WeightProduction,
            EraStartYear = s.EraStartYear,
            EraEndYear = s.EraEndYear,
            ExcludedGenres = s.ExcludedGenres,
            ExcludedMoods = s.ExcludedMoods,
            ExcludedThemes = s.ExcludedThemes,
            ExcludedInstruments = s.ExcludedInstruments,
            RequiredLanguage = s.RequiredLanguage,
            RequiredSubgenres = s.RequiredSubgenres,
            ExcludedSubgenres = s.ExcludedSubgenres,
            RequiredThemes = s.RequiredThemes,
            RequiredInstruments = s.RequiredInstruments,
            RequiredVocalTypes = s.RequiredVocalTypes,
            RequiredProductionStyles = s.RequiredProductionStyles,
        };
        foreach (var seed in s.Seeds)
        {
            config.Seeds.Add(new DynamicPlaylistSeed
            {
                SeedType = seed.SeedType,
                SeedValue = seed.SeedValue,
                SeedTrackId = seed.SeedTrackId,
                SeedTrack = seed.SeedTrackId is int trackId ? await browse.GetTrackWithFullDetailsAsync(trackId).ConfigureAwait(false) : null,
            });
        }
        return new Playlist { Id = s.PlaylistId, Name = s.Name, PlaylistType = "dynamic", MaxTrackCount = s.ResultLimit, DynamicConfig = config };
    }

    /// <summary>
    /// The playlist's name and configuration as the host takes them. Where the host lacks the
    /// tag-filter columns (HostTagFilterSupport) the six newer tag lists are not sent; where it has
    /// them a blank list is sent as "", which clears the host's list (null would keep it).
    /// </summary>
    public static DynamicPlaylistSettingsDto ToSettings(Playlist playlist, bool hostTagFilters)
    {
        var c = playlist.DynamicConfig!;
        string? Tags(string? stored) => hostTagFilters ? stored ?? string.Empty : null;
        return new DynamicPlaylistSettingsDto(
            playlist.Id,
            playlist.Name,
            c.ResultLimit,
            c.MinSimilarityThreshold,
            c.RequireTopTracksOnly,
            c.ExcludeLiveTracks,
            c.GenerateAiPlaylistNotes,
            c.RequiredGenres!,
            c.RequiredMoods!,
            c.WeightGenre,
            c.WeightSubgenre,
            c.WeightTone,
            c.WeightMood,
            c.WeightVocal,
            c.WeightEra,
            c.WeightTempo,
            c.WeightInstrumentation,
            c.WeightLyrical,
            c.WeightProduction,
            c.EraStartYear,
            c.EraEndYear,
            c.ExcludedGenres,
            c.ExcludedMoods,
            c.ExcludedThemes,
            c.ExcludedInstruments,
            c.RequiredLanguage,
            c.Seeds.Select(seed => new DynamicPlaylistSeedDto(seed.SeedType, seed.SeedValue!, seed.SeedTrackId)).ToList(),
            c.AiMatchingMode,
            Tags(c.RequiredSubgenres),
            Tags(c.ExcludedSubgenres),
            Tags(c.RequiredThemes),
            Tags(c.RequiredInstruments),
            Tags(c.RequiredVocalTypes),
            Tags(c.RequiredProductionStyles));
    }
}
