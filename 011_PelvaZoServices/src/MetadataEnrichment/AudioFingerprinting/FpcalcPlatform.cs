namespace PelvaZo.Services.MetadataEnrichment.AudioFingerprinting;

/// <summary>
/// Host platform for resolving a bundled <c>fpcalc</c> executable.
/// </summary>
public enum FpcalcPlatform
{
    /// <summary>Desktop Windows executable.</summary>
    Windows,

    /// <summary>macOS executable, possibly inside an installed app bundle.</summary>
    MacOS,

    /// <summary>Desktop Linux executable.</summary>
    Linux
}
