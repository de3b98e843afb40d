/*
 * Four states reported for the ffmpeg installation, from unsupported to corrupt.
 */
namespace PelvaZo.Remote.Server.Transcoding;

public enum FfmpegInstallationState
{
    Unsupported,
    NotInstalled,
    Verified,
    Corrupt,
}
