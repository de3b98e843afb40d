namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Advertised streaming qualities. <see cref="Original"/> serves raw bytes
/// with Range support; the rest are MP3 transcode targets.
/// </summary>
public enum StreamingQuality
{
    /// <summary>Raw bytes with HTTP Range support.</summary>
    Original = 0,

    /// <summary>MP3 at 128 kbps.</summary>
    Low,

    /// <summary>MP3 at 192 kbps.</summary>
    Normal,

    /// <summary>MP3 at 256 kbps.</summary>
    High,

    /// <summary>MP3 at 320 kbps.</summary>
    VeryHigh,
}
