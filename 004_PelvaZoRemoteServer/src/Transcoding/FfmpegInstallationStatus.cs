namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>
/// What <see cref="FfmpegManagedPaths.GetStatus"/> found. The paths are set only for a verified
/// install.
/// </summary>
public sealed record FfmpegInstallationStatus(
    FfmpegInstallationState State,
    string Message,
    string? Version,
    string? RuntimeIdentifier,
    string? ExecutablePath,
    string? LicensePath);
