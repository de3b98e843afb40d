/*
 * Records which FFmpeg build was installed, with SHA-256 hashes of its archives and files.
 */
namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>
/// As a positional record, two receipts are equal only when all seven strings match.
/// </summary>
internal sealed record FfmpegInstallationReceipt(string Version, string RuntimeIdentifier, string Generation,
        string BinaryArchiveSha256, string LicenseArchiveSha256, string ExecutableSha256, string LicenseSha256);
