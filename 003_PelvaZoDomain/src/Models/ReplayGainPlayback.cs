/*
 * Picks the ReplayGain gain and optional peak for a track and decides whether a track sits inside
 * an in-order run of one album. Select chooses between album and track values by the mode string
 * and a sequential flag. IsOrderedAlbumRun compares the track with its previous and next
 * neighbours. ValidGain and ValidPeak filter out tag values that playback cannot use.
 */
namespace PelvaZo.Domain.Models;

public static class ReplayGainPlayback
{
    public static ReplayGainSelection Select(string mode, ReplayGainTrack track, bool sequential)
    {
        // Because && binds tighter than ||, "auto" uses album gain only during sequential
        // playback, while "album" always prefers it.
        var useAlbum = mode == "album" || mode == "auto" && sequential;
        // Any other mode, including null or different casing, yields the default selection.
        if (mode != "track" && mode != "album" && mode != "auto")
            return default;
        // A missing or unusable album gain falls back to the track gain rather than to no gain.
        if (useAlbum && ValidGain(track.AlbumGain))
            return new(track.AlbumGain, ValidPeak(track.AlbumPeak));
        if (!ValidGain(track.TrackGain))
            return default;
        return new(track.TrackGain, ValidPeak(track.TrackPeak));
    }

    public static bool IsOrderedAlbumRun(ReplayGainTrack current, ReplayGainTrack previous, ReplayGainTrack next, bool shuffled)
        => !shuffled && (OrderedPair(previous, current) || OrderedPair(current, next));

    private static bool OrderedPair(ReplayGainTrack first, ReplayGainTrack second)
    {
        if (first is null || second is null ||
            string.IsNullOrWhiteSpace(first.Album) || string.IsNullOrWhiteSpace(second.Album) ||
            !Same(first.Album, second.Album))
            return false;
        var firstArtist = string.IsNullOrWhiteSpace(first.AlbumArtist)
            ? first.Artist
            : first.AlbumArtist;
        var secondArtist = string.IsNullOrWhiteSpace(second.AlbumArtist)
            ? second.Artist
            : second.AlbumArtist;
        if (string.IsNullOrWhiteSpace(firstArtist) || string.IsNullOrWhiteSpace(secondArtist) ||
            !Same(firstArtist, secondArtist) ||
            first.TrackNumber is not > 0 || second.TrackNumber is not > 0)
            return false;
        // A missing or non-positive disc number counts as disc 1.
        var firstDisc = first.DiscNumber is > 0 ? first.DiscNumber.Value : 1;
        var secondDisc = second.DiscNumber is > 0 ? second.DiscNumber.Value : 1;
        // For example, disc 1 track 12 followed by disc 2 track 1 counts as ordered, but track 3
        // followed by track 5 does not.
        return (firstDisc == secondDisc && second.TrackNumber == first.TrackNumber + 1) ||
               (secondDisc == firstDisc + 1 && second.TrackNumber == 1);
    }

    private static bool Same(string first, string second)
        => string.Equals(first?.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);

    public static bool ValidGain(float? gain)
    {
        if (gain is not float value || !float.IsFinite(value)) return false;
        // Decibels become a linear factor, so +6 dB is about 2.0. Finite but extreme gains
        // overflow to infinity or underflow to zero and are rejected.
        var linear = MathF.Pow(10, value / 20);
        return linear > 0 && linear < float.PositiveInfinity;
    }

    public static float? ValidPeak(float? peak)
        => peak is float value && float.IsFinite(value) && value > 0 ? value : null;
}
