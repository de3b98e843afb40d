namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>
/// Converts stored library media into the browser-playable AAC stream.
/// The service is the only thing that owns an <see cref="ITranscodingProcess"/>, so
/// it is also the only place a timed-out encoder is guaranteed to be killed.
/// </summary>
public interface ITranscodingService
{
    /// <summary>
    /// When false, transcoding cannot be started.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Limits how many streams can run at once; each returned stream holds one permit until it is
    /// disposed.
    /// </summary>
    int MaxConcurrentStreams { get; }

    /// <summary>
    /// Checks the input path before TranscodeAsync is attempted.
    /// </summary>
    bool SupportsInput(string inputPath);

    /// <summary>Caller must dispose the returned stream; disposing releases the stream's concurrency permit.</summary>
    Task<Stream> TranscodeAsync(TranscodingRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Why <see cref="ITranscodingService.TranscodeAsync"/> did not return a stream. Deliberately
/// defined here rather than reusing <see cref="PelvaZo.Ffmpeg.FfmpegFailure"/>:
/// the Remote Control server must not depend on a desktop MVVM project.
/// </summary>
public enum TranscodingFailure
{
    Unavailable,
    UnsupportedInput,
    /// <summary>
    /// Every concurrency permit is in use.
    /// </summary>
    CapacityExhausted,
    ProcessStartFailed,
}
