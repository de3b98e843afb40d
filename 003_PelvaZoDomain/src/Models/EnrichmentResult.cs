namespace PelvaZo.Domain.Models;

/// <summary>
/// Result from track metadata enrichment via LLM.
/// </summary>
/// <param name="Source">Enrichment source (LLM provider name)</param>
/// <param name="Bpm">Estimated beats per minute (null if not enriched)</param>
/// <param name="EnergyLevel">Energy intensity from 1-10 (null if not enriched)</param>
/// <param name="Brightness">Sonic brightness from 1-10 (null if not enriched)</param>
/// <param name="Warmth">Sonic warmth and depth from 1-10 (null if not enriched)</param>
/// <param name="DistortionLevel">Distortion amount from 1-10 (null if not enriched)</param>
/// <param name="DynamicRange">Dynamic range from 1-10 (null if not enriched)</param>
/// <param name="VocalProminence">How prominent vocals are in the mix from 1-10 (null if not enriched)</param>
/// <param name="Genres">Primary genres classified by the LLM (null if not enriched)</param>
/// <param name="Subgenres">Subgenres classified by the LLM (null if not enriched)</param>
/// <param name="Moods">Moods classified by the LLM (null if not enriched)</param>
/// <param name="Themes">Themes classified by the LLM (null if not enriched)</param>
/// <param name="Instruments">Instruments detected in the track (null if not enriched)</param>
/// <param name="VocalCharacteristics">Vocal analysis from the LLM (null if not enriched)</param>
/// <param name="ProductionStyle">Production characteristics from the LLM (null if not enriched)</param>
/// <param name="MusicBrainzId">MusicBrainz track identifier for cross-referencing (null if not found)</param>
/// <param name="MusicVideoUrl">URL to the official music video if available (null if not found)</param>
/// <param name="AlbumArtworkUrl">URL to album cover or artwork image (null if not found)</param>
/// <param name="ArtistArtworkUrl">URL to primary artist image (null if not found)</param>
/// <param name="Language">Language of lyrics or track content (null if not enriched)</param>
public record EnrichmentResult(
    string Source,
    int? Bpm = null,
    int? EnergyLevel = null,
    int? Brightness = null,
    int? Warmth = null,
    int? DistortionLevel = null,
    int? DynamicRange = null,
    int? VocalProminence = null,
    IReadOnlyList<EnrichedGenre>? Genres = null,
    IReadOnlyList<EnrichedSubgenre>? Subgenres = null,
    IReadOnlyList<EnrichedMood>? Moods = null,
    IReadOnlyList<EnrichedTheme>? Themes = null,
    IReadOnlyList<EnrichedInstrument>? Instruments = null,
    EnrichedVocalCharacteristics? VocalCharacteristics = null,
    EnrichedProductionStyle? ProductionStyle = null,
    string? MusicBrainzId = null,
    string? MusicVideoUrl = null,
    string? AlbumArtworkUrl = null,
    string? ArtistArtworkUrl = null,
    string? Language = null);
