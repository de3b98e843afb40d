namespace PelvaZo.Domain.Models;

/// <summary>
/// The tags and audio properties read from one audio file; a value the file lacks stays null.
/// </summary>
public sealed class TrackMetadata
{
    public string? Title { get; init; }
    public string? Artist { get; init; }
    public string? Album { get; init; }
    public string? AlbumArtist { get; init; }
    public int? Year { get; init; }
    public int? TrackNumber { get; init; }
    public int? DiscNumber { get; init; }
    public int? DurationMs { get; init; }
    public int? Bitrate { get; init; }
    public int? SampleRate { get; init; }
    public string? FileFormat { get; init; }
    public long? FileSizeBytes { get; init; }
    public int? Bpm { get; init; }
    public IReadOnlyList<string> Genres { get; init; } = [];
    public float? ReplayGainTrackGain { get; init; }
    public float? ReplayGainTrackPeak { get; init; }
    public float? ReplayGainAlbumGain { get; init; }
    public float? ReplayGainAlbumPeak { get; init; }
}
