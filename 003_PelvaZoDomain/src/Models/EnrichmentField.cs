/*
 * Names the twenty enrichment fields: audio measures, genre and mood tags, vocal and production
 * traits, language, music video and artwork.
 */
namespace PelvaZo.Domain.Models;

public enum EnrichmentField
{
    Bpm,
    EnergyLevel,
    Brightness,
    Warmth,
    DistortionLevel,
    DynamicRange,
    VocalProminence,
    Genres,
    Subgenres,
    Moods,
    Themes,
    Instruments,
    VocalGender,
    VocalStyle,
    ProductionStyle,
    ProductionQuality,
    Language,
    MusicVideo,
    AlbumArtwork,
    ArtistArtwork
}
