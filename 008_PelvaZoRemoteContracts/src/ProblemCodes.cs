namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Stable <c>code</c> strings for the RFC 9457 problem bodies the service emits.
/// </summary>
public static class ProblemCodes
{
    /// <summary>Authentication failed or required.</summary>
    public const string Unauthorized = "unauthorized";

    /// <summary>The resource does not exist.</summary>
    public const string NotFound = "not-found";

    /// <summary>The request was malformed or violated validation rules.</summary>
    public const string BadRequest = "bad-request";

    /// <summary>The underlying media asset is unavailable.</summary>
    public const string MediaUnavailable = "media-unavailable";

    /// <summary>The media cannot be served at the requested quality/container.</summary>
    public const string UnsupportedMedia = "unsupported-media";

    /// <summary>The host lacks the capability to transcode.</summary>
    public const string TranscodingUnavailable = "transcoding-unavailable";

    /// <summary>The transcoding host is at capacity; retry after the indicated delay.</summary>
    public const string TranscodingCapacity = "transcoding-capacity";

    /// <summary>The caller has been rate-limited; retry after the indicated delay.</summary>
    public const string RateLimited = "rate-limited";
}
