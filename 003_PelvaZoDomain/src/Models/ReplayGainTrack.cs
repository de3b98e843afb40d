namespace PelvaZo.Domain.Models;

/// <summary>
/// The tags of one track that ReplayGain playback reads: album order to detect album runs, and the
/// stored gains and peaks.
/// </summary>
public sealed record ReplayGainTrack(
    string? Artist,
    string? Album,
    string? AlbumArtist,
    int? TrackNumber,
    int? DiscNumber,
    float? TrackGain,
    float? TrackPeak,
    float? AlbumGain,
    float? AlbumPeak)
{
    public static ReplayGainTrack FromTrack(Track track)
        => new(track.Artist, track.Album, track.AlbumArtist, track.TrackNumber, track.DiscNumber,
            track.ReplayGainTrackGain, track.ReplayGainTrackPeak,
            track.ReplayGainAlbumGain, track.ReplayGainAlbumPeak);
}
