/*
 * Checks the contract of HostPlaybackCommandValidator: it returns null for a well-formed command
 * and otherwise a message for the rule broken. The cases cover an unknown command, a non-positive
 * ID, an over-long ID list, a play naming both a playlist and a queue item, a seek position that
 * is missing or too large, a non-finite volume, a shuffle without its flag and an unknown repeat
 * mode.
 */
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.Contracts;

public class HostPlaybackCommandValidatorTests
{
    [Fact]
    public void Well_formed_commands_pass()
    {
        Assert.Null(HostPlaybackCommandValidator.Validate(new("play", TrackIds: [1, 2], PlaylistId: 3)));
        // A position of zero is accepted, so the lower bound is inclusive.
        Assert.Null(HostPlaybackCommandValidator.Validate(new("seek", PositionMs: 0)));
        Assert.Null(HostPlaybackCommandValidator.Validate(new("repeat", RepeatMode: "all")));
    }

    [Fact]
    public void Each_rule_rejects_its_own_fault()
    {
        Assert.Equal("Unknown playback command.", HostPlaybackCommandValidator.Validate(new("rewind")));
        Assert.StartsWith("Playback IDs must be positive", HostPlaybackCommandValidator.Validate(new("play", TrackIds: [1, 0])));
        // All 5001 IDs are 1 and so positive; this case fails on count alone yet gets the same
        // message prefix.
        Assert.StartsWith("Playback IDs must be positive", HostPlaybackCommandValidator.Validate(new("play", TrackIds: new int[5001].Select(_ => 1).ToArray())));
        Assert.Equal("Choose either a playlist or a queue item.", HostPlaybackCommandValidator.Validate(new("play", PlaylistId: 1, QueueItemId: 2)));
        Assert.Equal("A valid playback position is required.", HostPlaybackCommandValidator.Validate(new("seek")));
        Assert.Equal("A valid playback position is required.", HostPlaybackCommandValidator.Validate(new("seek", PositionMs: 604_800_001)));
        Assert.StartsWith("Volume must be finite", HostPlaybackCommandValidator.Validate(new("volume", Volume: double.NaN)));
        Assert.Equal("ShuffleEnabled is required.", HostPlaybackCommandValidator.Validate(new("shuffle")));
        Assert.StartsWith("RepeatMode must be", HostPlaybackCommandValidator.Validate(new("repeat", RepeatMode: "once")));
    }
}
