using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>One transcode: the source file, the target quality and where to start, in seconds.</summary>
public sealed record TranscodingRequest(string InputPath, StreamingQuality Quality, double? StartSeconds = null);

/// <summary>Thrown by <see cref="ITranscodingService.TranscodeAsync"/> when no stream can be returned.</summary>
public sealed class TranscodingException(TranscodingFailure failure, string message) : Exception(message)
{
    public TranscodingFailure Failure { get; } = failure;
}
