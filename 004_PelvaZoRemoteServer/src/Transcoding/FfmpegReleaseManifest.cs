using System.Runtime.InteropServices;

namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>The gzip-compressed executable and license of one runtime, with their archive SHA-256s.</summary>
public sealed record FfmpegRelease(Uri BinaryUri, string BinarySha256, Uri LicenseUri, string LicenseSha256);

/// <summary>
/// The pinned FFmpeg release: one version, one asset pair per runtime identifier.
/// </summary>
public sealed class FfmpegReleaseManifest(string version, IReadOnlyDictionary<string, FfmpegRelease> releases)
{
    private const string ReleaseBase = "https://github.com/eugeneware/ffmpeg-static/releases/download/b6.0/";

    /// <summary>
    /// The archive digests are not pinned: no published digest could be read from this workplace,
    /// so until they are filled in an install downloads and then refuses on the hash check.
    /// </summary>
    public static FfmpegReleaseManifest Default { get; } = new("6.0", new Dictionary<string, FfmpegRelease>(StringComparer.Ordinal)
    {
        ["linux-x64"] = Asset("linux-x64"),
        ["linux-arm64"] = Asset("linux-arm64"),
        ["osx-x64"] = Asset("darwin-x64"),
        ["osx-arm64"] = Asset("darwin-arm64"),
        ["win-x64"] = Asset("win32-x64"),
    });

    public string Version { get; } = version;

    public FfmpegRelease GetRelease(string runtimeIdentifier)
        => releases.TryGetValue(runtimeIdentifier, out var release)
            ? release
            : throw new PlatformNotSupportedException($"FFmpeg {Version} has no pinned build for {runtimeIdentifier}.");

    /// <summary>The runtime identifier of this process, e.g. linux-x64.</summary>
    public static string CurrentRuntimeIdentifier()
    {
        var os = OperatingSystem.IsWindows() ? "win"
            : OperatingSystem.IsMacOS() ? "osx"
            : OperatingSystem.IsLinux() ? "linux"
            : throw new PlatformNotSupportedException("FFmpeg is provisioned only on Windows, macOS and Linux.");
        return RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => os + "-x64",
            Architecture.Arm64 => os + "-arm64",
            var other => throw new PlatformNotSupportedException($"FFmpeg is not provisioned for {other}."),
        };
    }

    private static FfmpegRelease Asset(string platform)
        => new(new Uri($"{ReleaseBase}ffmpeg-{platform}.gz"), string.Empty,
            new Uri($"{ReleaseBase}ffmpeg-{platform}.LICENSE.gz"), string.Empty);
}
