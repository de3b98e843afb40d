/*
 * Event argument classes for playback notifications, each set once in its constructor and
 * read-only afterwards. One carries a sequence id plus a previous and a current token, each with a
 * position and a duration. The other carries only a sequence id and a single token.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// Previous and current values are kept as separate pairs, so a handler can read where the earlier
/// token stopped and where the current one starts.
/// </summary>
public sealed class PlaybackTransitionEventArgs : System.EventArgs
{
    public PlaybackTransitionEventArgs(
        System.Guid sequenceId,
        System.Guid previousToken,
        System.Guid currentToken,
        System.TimeSpan previousPosition,
        System.TimeSpan previousDuration,
        System.TimeSpan currentPosition,
        System.TimeSpan currentDuration)
    {
        SequenceId = sequenceId;
        PreviousToken = previousToken;
        CurrentToken = currentToken;
        PreviousPosition = previousPosition;
        PreviousDuration = previousDuration;
        CurrentPosition = currentPosition;
        CurrentDuration = currentDuration;
    }

    public System.Guid SequenceId { get; }

    public System.Guid PreviousToken { get; }

    public System.Guid CurrentToken { get; }

    public System.TimeSpan PreviousPosition { get; }

    public System.TimeSpan PreviousDuration { get; }

    public System.TimeSpan CurrentPosition { get; }

    public System.TimeSpan CurrentDuration { get; }
}

/// <summary>
/// Holds no position or duration, only the identifiers passed to the constructor.
/// </summary>
public sealed class PlaybackSequenceEndedEventArgs : System.EventArgs
{
    public PlaybackSequenceEndedEventArgs(
        System.Guid sequenceId,
        System.Guid token)
    {
        SequenceId = sequenceId;
        Token = token;
    }

    public System.Guid SequenceId { get; }

    public System.Guid Token { get; }
}
