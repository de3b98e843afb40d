/*
 * Checks a host playback command and returns the message for the first rule it breaks, or null
 * when all checks pass. Checks run in order: command name, ID ranges, target choice, then the
 * argument the command needs.
 */
using System.Linq;

namespace PelvaZo.Remote.Contracts;

public static class HostPlaybackCommandValidator
{
    public static string? Validate(HostPlaybackCommandDto body)
    {
        if (body.Command is not ("play" or "stop" or "next" or "seek" or "pause"
            or "previous" or "volume" or "repeat" or "shuffle"))
            return "Unknown playback command.";
        // Null IDs pass, because a null int? never matches < 1. Only supplied values must be
        // positive, so TrackIds {3, 0} fails.
        if (body is { TrackId: < 1 } or { PlaylistId: < 1 } or { QueueItemId: < 1 } ||
            body.TrackIds is { Length: > 5000 } ||
            (body.TrackIds is { } trackIds && trackIds.Any(id => id < 1)))
            return "Playback IDs must be positive; at most 5000 tracks may be supplied.";
        if (body is { PlaylistId: not null, QueueItemId: not null })
            return "Choose either a playlist or a queue item.";
        // A missing PositionMs also fails here, because null matches not >= 0.
        if (body.Command == "seek" && body.PositionMs is not >= 0 or > RemoteRequestLimits.MaxPlaybackPositionMs)
            return "A valid playback position is required.";
        // NaN and infinite volumes are rejected before the 0 to 1 range test.
        if (body.Command == "volume" && (body.Volume is not { } volume ||
            !double.IsFinite(volume) || volume is < 0 or > 1))
            return "Volume must be finite and between 0 and 1.";
        if (body.Command == "shuffle" && body.ShuffleEnabled is null)
            return "ShuffleEnabled is required.";
        if (body.Command == "repeat" && body.RepeatMode is not ("off" or "one" or "all"))
            return "RepeatMode must be off, one, or all.";
        return null;
    }
}
