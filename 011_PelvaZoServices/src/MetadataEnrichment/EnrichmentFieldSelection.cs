using System;
using System.Collections.Generic;
using System.Linq;

using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Pure read model for the "Apply Enrichment" field-selection screen: turns a proposed
/// <see cref="EnrichmentResult"/> plus the track's current metadata into one row per field the result can
/// fill. Deliberately free of any UI dependency so the selection logic is unit-testable.
/// </summary>
public static class EnrichmentFieldSelection
{
    private const string ExistingValueKeptNote = "The existing value is kept. Sources only fill this field when it is empty.";

    /// <summary>
    /// One row per field the proposed result can fill: BPM, the four energy/quality scores,
    /// Vocal Prominence, Genres, Subgenres, Moods, Themes, Instruments, Vocal Gender, Vocal Style,
    /// Production Style, Production Quality, Language, Music Video, Album Artwork and Artist Artwork,
    /// in display order. Empty proposed values are dropped here — there is nothing to fill. The optional
    /// <see cref="ArtworkApplyContext"/> marks the Album/Artist Artwork rows that warrant review before
    /// their URL is applied.
    /// </summary>
    public static IReadOnlyList<EnrichmentFieldRow> BuildRows(EnrichmentResult proposed, TrackSnapshot current, ArtworkApplyContext? artwork = null)
    {
        List<EnrichmentFieldRow> rows = [];
        EnrichedVocalCharacteristics? vocal = proposed.VocalCharacteristics;
        EnrichedProductionStyle? production = proposed.ProductionStyle;

        ScalarRow(EnrichmentField.Bpm, "BPM", current.Bpm, proposed.Bpm, rows);
        ScalarRow(EnrichmentField.EnergyLevel, "Energy Level", current.EnergyLevel, proposed.EnergyLevel, rows);
        ScalarRow(EnrichmentField.Brightness, "Brightness", current.Brightness, proposed.Brightness, rows);
        ScalarRow(EnrichmentField.Warmth, "Warmth", current.Warmth, proposed.Warmth, rows);
        ScalarRow(EnrichmentField.DistortionLevel, "Distortion", current.DistortionLevel, proposed.DistortionLevel, rows);
        ScalarRow(EnrichmentField.DynamicRange, "Dynamic Range", current.DynamicRange, proposed.DynamicRange, rows);
        // The track-level prominence wins over the vocal-characteristics one on the current side,
        // while the proposed side prefers the vocal-characteristics value; either side may be
        // null.
        ScalarRow(EnrichmentField.VocalProminence, "Vocal Prominence", current.VocalProminence ?? current.VocalCharacteristicsProminence, vocal?.VocalProminence ?? proposed.VocalProminence, rows);

        ListRow(EnrichmentField.Genres, "Genres", current.Genres, proposed.Genres?.Select(g => g.Genre), rows);
        // Subgenres can be null on the snapshot, unlike the other lists, so it falls back to an
        // empty list before comparison.
        ListRow(EnrichmentField.Subgenres, "Subgenres", current.Subgenres ?? [], proposed.Subgenres?.Select(s => s.Subgenre), rows);
        ListRow(EnrichmentField.Moods, "Moods", current.Moods, proposed.Moods?.Select(m => m.Mood), rows);
        ListRow(EnrichmentField.Themes, "Themes", current.Themes, proposed.Themes?.Select(t => t.Theme), rows);
        ListRow(EnrichmentField.Instruments, "Instruments", current.Instruments, proposed.Instruments?.Select(i => i.Instrument), rows);

        TextRow(EnrichmentField.VocalGender, "Vocal Gender", current.VocalGender, vocal?.VocalGender, rows);
        TextRow(EnrichmentField.VocalStyle, "Vocal Style", current.VocalStyle, vocal?.VocalStyle, rows);
        TextRow(EnrichmentField.ProductionStyle, "Production Style", current.ProductionStyle, production?.ProductionStyle, rows);
        ScalarRow(EnrichmentField.ProductionQuality, "Production Quality", current.ProductionQuality, production?.ProductionQuality, rows);

        IdRow(EnrichmentField.Language, "Language", current.Language, proposed.Language, rows);
        IdRow(EnrichmentField.MusicVideo, "Music Video", current.MusicVideoUrl, proposed.MusicVideoUrl, rows);
        TextRow(EnrichmentField.AlbumArtwork, "Album Artwork", current.ArtworkUrl, proposed.AlbumArtworkUrl, rows);
        // The current artwork only counts as the artist artwork when it is the exact same URL, so
        // any other proposed artist URL always shows as a change against an empty current value.
        TextRow(EnrichmentField.ArtistArtwork, "Artist Artwork", string.Equals(current.ArtworkUrl, proposed.ArtistArtworkUrl, StringComparison.Ordinal) ? current.ArtworkUrl : null, proposed.ArtistArtworkUrl, rows);

        if (artwork is not null && current.ArtworkUrl is not null)
        {
            // Review only applies when the track already has artwork, since a first picture
            // replaces nothing. Rows skipped as empty are never marked.
            ReviewRequirement(EnrichmentField.AlbumArtwork, proposed.AlbumArtworkUrl, artwork.ApprovedAlbumUrls, artwork.DownloadsToCache, artwork, rows);
            // Artist artwork is only downloaded to the cache when no album artwork URL is
            // proposed, so the album URL takes the cache slot when both are present.
            ReviewRequirement(EnrichmentField.ArtistArtwork, proposed.ArtistArtworkUrl, artwork.ApprovedArtistUrls, artwork.DownloadsToCache && string.IsNullOrWhiteSpace(proposed.AlbumArtworkUrl), artwork, rows);
        }

        return rows;
    }

    /// <summary>
    /// Strips the proposed result so it only carries the fields the admin kept. The result's own
    /// <see cref="EnrichmentResult.Source"/> and MusicBrainz id are preserved untouched. A vocal/production
    /// pair drops to <see langword="null"/> when none of its fields was selected.
    /// </summary>
    public static EnrichmentResult Filter(EnrichmentResult proposed, IReadOnlyCollection<EnrichmentField> selected)
    {
        // Duplicates in the selection collapse here. An empty selection clears every selectable
        // field.
        HashSet<EnrichmentField> keep = [.. selected];

        EnrichedVocalCharacteristics? vocal = proposed.VocalCharacteristics is null ? null : new(
            Keep(EnrichmentField.VocalGender, proposed.VocalCharacteristics.VocalGender, keep),
            Keep(EnrichmentField.VocalStyle, proposed.VocalCharacteristics.VocalStyle, keep),
            Keep(EnrichmentField.VocalProminence, proposed.VocalCharacteristics.VocalProminence, keep));
        EnrichedProductionStyle? production = proposed.ProductionStyle is null ? null : new(
            Keep(EnrichmentField.ProductionStyle, proposed.ProductionStyle.ProductionStyle, keep),
            Keep(EnrichmentField.ProductionQuality, proposed.ProductionStyle.ProductionQuality, keep));

        return new(
            proposed.Source,
            Keep(EnrichmentField.Bpm, proposed.Bpm, keep),
            Keep(EnrichmentField.EnergyLevel, proposed.EnergyLevel, keep),
            Keep(EnrichmentField.Brightness, proposed.Brightness, keep),
            Keep(EnrichmentField.Warmth, proposed.Warmth, keep),
            Keep(EnrichmentField.DistortionLevel, proposed.DistortionLevel, keep),
            Keep(EnrichmentField.DynamicRange, proposed.DynamicRange, keep),
            Keep(EnrichmentField.VocalProminence, proposed.VocalProminence, keep),
            Keep(EnrichmentField.Genres, proposed.Genres, keep),
            Keep(EnrichmentField.Subgenres, proposed.Subgenres, keep),
            Keep(EnrichmentField.Moods, proposed.Moods, keep),
            Keep(EnrichmentField.Themes, proposed.Themes, keep),
            Keep(EnrichmentField.Instruments, proposed.Instruments, keep),
            vocal is null || vocal.VocalGender is null && vocal.VocalStyle is null && vocal.VocalProminence is null ? null : vocal,
            production is null || production.ProductionStyle is null && production.ProductionQuality is null ? null : production,
            proposed.MusicBrainzId,
            Keep(EnrichmentField.MusicVideo, proposed.MusicVideoUrl, keep),
            Keep(EnrichmentField.AlbumArtwork, proposed.AlbumArtworkUrl, keep),
            Keep(EnrichmentField.ArtistArtwork, proposed.ArtistArtworkUrl, keep),
            Keep(EnrichmentField.Language, proposed.Language, keep));
    }

    /// <summary>
    /// Marks an artwork URL row as warranting review when it changes the picture, the picture is downloaded
    /// to the cache or synced to the music folders / NFO files, and the URL is not among the approved ones.
    /// </summary>
    private static void ReviewRequirement(EnrichmentField field, string? url, IReadOnlySet<string> approved, bool downloads, ArtworkApplyContext artwork, List<EnrichmentFieldRow> rows)
    {
        int index = rows.FindIndex(row => row.Field == field);
        if (index < 0)
        {
            return;
        }

        // Any one of cache download, music-folder sync or NFO writing is enough to make the change
        // reach disk.
        bool syncs = downloads || artwork.SyncsToMusicFolders || artwork.WritesNfoFiles;
        // The URL is non-null here because the row only exists when TextRow accepted a non-blank
        // proposed value.
        rows[index] = rows[index] with { WarrantsReview = rows[index].HasChange && syncs && !approved.Contains(url!) };
    }

    private static void ScalarRow(EnrichmentField field, string name, int? currentValue, int? proposedValue, List<EnrichmentFieldRow> rows)
        => TextRow(field, name, currentValue?.ToString(System.Globalization.CultureInfo.CurrentCulture), proposedValue?.ToString(System.Globalization.CultureInfo.CurrentCulture), rows);

    private static void TextRow(EnrichmentField field, string name, string? currentValue, string? proposedValue, List<EnrichmentFieldRow> rows)
    {
        if (string.IsNullOrWhiteSpace(proposedValue))
        {
            return;
        }

        string current = currentValue ?? string.Empty;
        // Ordinal, case-sensitive comparison, so numbers formatted with the current culture
        // compare as text; "120" against "120" is no change.
        bool changed = current != proposedValue;
        rows.Add(new(field, name, current, proposedValue!, changed, changed, Note: null));
    }

    /// <summary>
    /// Fill-only field: the proposed value only counts as a change when the track has no value yet.
    /// When one is already there the row defaults to unchecked and, if the values differ, notes that
    /// the existing value is kept.
    /// </summary>
    private static void IdRow(EnrichmentField field, string name, string? currentValue, string? proposedValue, List<EnrichmentFieldRow> rows)
    {
        if (string.IsNullOrWhiteSpace(proposedValue))
        {
            return;
        }

        // Only a null current value counts as new. An empty current string is treated as an
        // existing value and keeps the row unchecked.
        bool isNew = currentValue is null;
        // Differing values get the note, while equal values produce an unchecked row with no note.
        bool differs = !isNew && currentValue != proposedValue;
        rows.Add(new(field, name, currentValue ?? string.Empty, proposedValue!, HasChange: isNew, IsSelectedByDefault: isNew, Note: differs ? ExistingValueKeptNote : null));
    }

    private static void ListRow(EnrichmentField field, string name, IReadOnlyList<string> currentValues, IEnumerable<string>? proposedValues, List<EnrichmentFieldRow> rows)
    {
        List<string>? proposed = proposedValues?.ToList();
        if (proposed is null || proposed.Count == 0)
        {
            return;
        }

        // A change means at least one proposed entry is missing from the current list, ignoring
        // case. Current entries absent from the proposal, or a reordering, do not count; current
        // "Rock, Pop" against proposed "pop" is no change.
        bool changed = proposed.Except(currentValues, StringComparer.OrdinalIgnoreCase).Any();
        // The suggestion and the default checkbox share one value, so a change is selected by
        // default.
        rows.Add(new(field, name, string.Join(", ", currentValues), string.Join(", ", proposed), changed, changed, Note: null));
    }

    /// <summary>
    /// An unselected field becomes the type's default, which is null for the reference and nullable
    /// types passed here.
    /// </summary>
    private static T? Keep<T>(EnrichmentField field, T? value, HashSet<EnrichmentField> keep) => keep.Contains(field) ? value : default;
}
