/*
 * Turns one audio file into a TrackMetadata by opening it with TagLib and normalizing each field:
 * blank text becomes null, zero numbers become null, and NaN gains become null.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Hosting;

/// <summary>
/// Reads tags and audio properties through TagLibSharp. Missing or blank tags come back as null;
/// an unreadable file throws, so the scanner can skip it.
/// </summary>
public sealed class TagLibMetadataExtractor : IMetadataExtractor
{
    public TrackMetadata Extract(string filePath)
    {
        // The using declaration closes the file once the record is built.
        using var file = TagLib.File.Create(filePath);
        var tag = file.Tag;
        var props = file.Properties;
        // The title falls back to the file name without its extension, e.g. "/m/01 Song.flac"
        // gives "01 Song". Zero year, track, disc or BPM becomes null. Genres are trimmed, empty
        // ones are dropped, and case-insensitive duplicates keep the first, so [" Rock", "rock",
        // ""] gives ["Rock"]. A ".flac" extension gives the format "FLAC".
        return new TrackMetadata
        {
            Title = Blank(tag.Title) ?? Path.GetFileNameWithoutExtension(filePath),
            Artist = Blank(tag.JoinedPerformers),
            Album = Blank(tag.Album),
            AlbumArtist = Blank(tag.JoinedAlbumArtists),
            Year = tag.Year > 0 ? (int)tag.Year : null,
            TrackNumber = tag.Track > 0 ? (int)tag.Track : null,
            DiscNumber = tag.Disc > 0 ? (int)tag.Disc : null,
            Bpm = tag.BeatsPerMinute > 0 ? (int)tag.BeatsPerMinute : null,
            Genres = tag.Genres.Select(g => g.Trim()).Where(g => g.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            DurationMs = props is null ? null : (int)props.Duration.TotalMilliseconds,
            Bitrate = props?.AudioBitrate > 0 ? props.AudioBitrate : null,
            SampleRate = props?.AudioSampleRate > 0 ? props.AudioSampleRate : null,
            FileFormat = Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant(),
            ReplayGainTrackGain = Gain(tag.ReplayGainTrackGain),
            ReplayGainTrackPeak = Gain(tag.ReplayGainTrackPeak),
            ReplayGainAlbumGain = Gain(tag.ReplayGainAlbumGain),
            ReplayGainAlbumPeak = Gain(tag.ReplayGainAlbumPeak),
        };
    }

    /// <summary>
    /// Whitespace-only or null text becomes null, and any other text is trimmed, e.g. " Abba "
    /// gives "Abba".
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// TagLib reports an absent ReplayGain value as NaN.
    /// </summary>
    private static float? Gain(double value) =>
        double.IsNaN(value) ? null : (float)value;
}
