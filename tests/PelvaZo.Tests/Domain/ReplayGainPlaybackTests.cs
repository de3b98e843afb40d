/*
 * Checks how ReplayGainPlayback picks a gain. "album" mode, and "auto" while playing in sequence,
 * use album gain and peak; "auto" otherwise uses the track's values, and "off" gives no gain.
 * Album mode falls back to track gain when album gain is missing or out of range.
 * IsOrderedAlbumRun is checked against a step across a disc boundary, with and without shuffle.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Tests.Domain;

public class ReplayGainPlaybackTests
{
    /// <summary>
    /// All tracks share the artists and album and differ only in disc, number and album gain; track
    /// gain is -6 dB with peak 0.9, album peak 0.95.
    /// </summary>
    private static ReplayGainTrack Tagged(int disc, int number, float? albumGain = -8f)
        => ReplayGainTrack.FromTrack(new Track
        {
            Artist = "Guest", AlbumArtist = "Band", Album = "Record", DiscNumber = disc, TrackNumber = number,
            ReplayGainTrackGain = -6f, ReplayGainTrackPeak = 0.9f,
            ReplayGainAlbumGain = albumGain, ReplayGainAlbumPeak = 0.95f,
        });

    [Fact]
    public void Mode_picks_album_or_track_gain()
    {
        var track = Tagged(1, 3);
        Assert.Equal(new ReplayGainSelection(-8f, 0.95f), ReplayGainPlayback.Select("album", track, sequential: false));
        Assert.Equal(new ReplayGainSelection(-8f, 0.95f), ReplayGainPlayback.Select("auto", track, sequential: true));
        Assert.Equal(new ReplayGainSelection(-6f, 0.9f), ReplayGainPlayback.Select("auto", track, sequential: false));
        Assert.False(ReplayGainPlayback.Select("off", track, sequential: true).HasGain);
    }

    [Fact]
    public void Album_mode_falls_back_to_track_gain_when_album_gain_is_unusable()
    {
        Assert.Equal(-6f, ReplayGainPlayback.Select("album", Tagged(1, 3, albumGain: null), false).GainDb);
        // An album gain of 1000 dB counts as unusable, so the track's -6 dB is used.
        Assert.Equal(-6f, ReplayGainPlayback.Select("album", Tagged(1, 3, albumGain: 1000f), false).GainDb);
    }

    [Fact]
    public void Album_run_follows_track_order_across_discs_and_breaks_on_shuffle()
    {
        var lastOfDisc1 = Tagged(1, 12);
        var firstOfDisc2 = Tagged(2, 1);
        var elsewhere = Tagged(2, 7);
        // Disc 2 track 1 following disc 1 track 12 counts as a run until shuffle is on; putting
        // disc 2 track 7 in first place breaks it.
        Assert.True(ReplayGainPlayback.IsOrderedAlbumRun(firstOfDisc2, lastOfDisc1, elsewhere, shuffled: false));
        Assert.False(ReplayGainPlayback.IsOrderedAlbumRun(firstOfDisc2, lastOfDisc1, elsewhere, shuffled: true));
        Assert.False(ReplayGainPlayback.IsOrderedAlbumRun(elsewhere, lastOfDisc1, firstOfDisc2, shuffled: false));
    }
}
