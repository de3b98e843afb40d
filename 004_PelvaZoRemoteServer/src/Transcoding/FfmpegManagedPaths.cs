/*
 * Locates and checks the managed FFmpeg install that the provisioner writes. Paths nest as
 * root/version/runtime identifier, and a current.json receipt at that level names one generation
 * folder under installs. GetStatus reads that receipt and matches it against the pinned release.
 * It then rehashes the executable and license in the named folder and reports NotInstalled,
 * Corrupt or Verified. The path helpers and HashFile are shared with the provisioner, so the
 * writer and this reader agree on layout and hash format.
 */
using System.Text.Json;

namespace PelvaZo.Remote.Server.Transcoding;

public static class FfmpegManagedPaths
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching on read; receipts are written
    /// with these same options so they read back here.
    /// </summary>
    internal static readonly JsonSerializerOptions ReceiptJsonOptions = new(JsonSerializerDefaults.Web);
    internal const string LicenseFileName = "LICENSE.ffmpeg-static";

    public static string DefaultRoot
    {
        get
        {
            // Falls back from local to roaming application data, then to the app's own folder, so
            // a path is still produced when the OS reports no profile folder.
            var localRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localRoot))
                localRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(localRoot))
                localRoot = AppContext.BaseDirectory;
            return Path.Combine(localRoot, "PelvaZo", "tools", "ffmpeg");
        }
    }

    /// <summary>
    /// A PlatformNotSupportedException while building the status becomes an Unsupported status with
    /// no version, runtime or paths, instead of an exception.
    /// </summary>
    public static FfmpegInstallationStatus GetDefaultStatus()
    {
        try
        {
            return GetStatus(DefaultRoot, FfmpegReleaseManifest.Default,
                FfmpegReleaseManifest.CurrentRuntimeIdentifier());
        }
        catch (PlatformNotSupportedException exception)
        {
            return new FfmpegInstallationStatus(
                FfmpegInstallationState.Unsupported, exception.Message, null, null, null, null);
        }
    }

    public static FfmpegInstallationStatus GetStatus(
        string root,
        FfmpegReleaseManifest manifest,
        string runtimeIdentifier)
    {
        // Called outside the try block, so any exception from the release lookup reaches the
        // caller rather than being reported as Corrupt.
        var release = manifest.GetRelease(runtimeIdentifier);
        var currentPath = GetCurrentReceiptPath(root, manifest.Version, runtimeIdentifier);
        // Without a receipt nothing counts as installed, even if a generation folder exists.
        if (!File.Exists(currentPath))
        {
            return new FfmpegInstallationStatus(
                FfmpegInstallationState.NotInstalled,
                $"FFmpeg {manifest.Version} is not installed.",
                manifest.Version,
                runtimeIdentifier,
                null,
                null);
        }

        try
        {
            var receipt = JsonSerializer.Deserialize<FfmpegInstallationReceipt>(
                File.ReadAllText(currentPath), ReceiptJsonOptions)
                ?? throw new InvalidDataException("The installation receipt is empty.");
            // The receipt must name this exact version and runtime, an "N"-format GUID generation
            // (32 hex digits, so it is a single plain folder name), and the manifest's archive
            // hashes, compared ignoring case.
            if (!string.Equals(receipt.Version, manifest.Version, StringComparison.Ordinal)
                || !string.Equals(receipt.RuntimeIdentifier, runtimeIdentifier, StringComparison.Ordinal)
                || !Guid.TryParseExact(receipt.Generation, "N", out _)
                || !string.Equals(receipt.BinaryArchiveSha256, release.BinarySha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(receipt.LicenseArchiveSha256, release.LicenseSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The installation receipt does not match the pinned release.");
            }

            var generationDirectory = GetGenerationDirectory(root, manifest.Version, runtimeIdentifier,
                receipt.Generation);
            var executablePath = Path.Combine(generationDirectory, ExecutableName);
            var licensePath = Path.Combine(generationDirectory, LicenseFileName);
            if (!File.Exists(executablePath) || !File.Exists(licensePath))
                throw new InvalidDataException("The managed FFmpeg installation is incomplete.");
            // Hashes are recomputed from disk on every call, so a file changed after install fails
            // here even when the receipt is intact.
            if (!string.Equals(HashFile(executablePath), receipt.ExecutableSha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(HashFile(licensePath), receipt.LicenseSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The managed FFmpeg installation failed its integrity check.");
            }

            // Off Windows the owner execute bit must be set, matching the mode the provisioner
            // applies before commit.
            if (!OperatingSystem.IsWindows()
                && (File.GetUnixFileMode(executablePath) & UnixFileMode.UserExecute) == 0)
            {
                throw new InvalidDataException("The managed FFmpeg executable is not executable.");
            }

            return new FfmpegInstallationStatus(
                FfmpegInstallationState.Verified,
                $"FFmpeg {manifest.Version} is verified.",
                manifest.Version,
                runtimeIdentifier,
                executablePath,
                licensePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            // Read, permission, JSON and validation failures all map to Corrupt; any other
            // exception type propagates.
            return new FfmpegInstallationStatus(
                FfmpegInstallationState.Corrupt,
                $"FFmpeg {manifest.Version} is installed but corrupt or incomplete.",
                manifest.Version,
                runtimeIdentifier,
                null,
                null);
        }
    }

    public static string? TryGetDefaultExecutablePath()
    {
        var status = GetDefaultStatus();
        return status.State == FfmpegInstallationState.Verified ? status.ExecutablePath : null;
    }

    /// <summary>
    /// The root is made absolute first, so a relative root such as "tools" becomes &lt;working
    /// dir&gt;/tools/&lt;version&gt;/&lt;rid&gt;; current.json, the lock file and temp receipts
    /// live at this level.
    /// </summary>
    internal static string GetPlatformRoot(string root, string version, string runtimeIdentifier)
        => Path.Combine(Path.GetFullPath(root), version, runtimeIdentifier);

    internal static string GetInstallsRoot(string root, string version, string runtimeIdentifier)
        => Path.Combine(GetPlatformRoot(root, version, runtimeIdentifier), "installs");

    internal static string GetGenerationDirectory(
        string root,
        string version,
        string runtimeIdentifier,
        string generation)
        => Path.Combine(GetInstallsRoot(root, version, runtimeIdentifier), generation);

    internal static string GetCurrentReceiptPath(string root, string version, string runtimeIdentifier)
        => Path.Combine(GetPlatformRoot(root, version, runtimeIdentifier), "current.json");

    /// <summary>
    /// Yields the receipt's generation, or null when the receipt is missing, unreadable, empty or
    /// lacks a valid GUID; no hash or version check happens here.
    /// </summary>
    internal static string? TryGetCurrentGeneration(string root, string version, string runtimeIdentifier)
    {
        try
        {
            var receipt = JsonSerializer.Deserialize<FfmpegInstallationReceipt>(
                File.ReadAllText(GetCurrentReceiptPath(root, version, runtimeIdentifier)), ReceiptJsonOptions);
            return receipt is not null && Guid.TryParseExact(receipt.Generation, "N", out _)
                ? receipt.Generation
                : null;
        }
        catch
        {
            return null;
        }
    }

    internal static string ExecutableName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    internal static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex of the SHA-256, 64 characters, the form stored in receipts.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }
}
