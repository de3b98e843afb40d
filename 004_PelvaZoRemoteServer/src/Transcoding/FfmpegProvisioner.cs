/*
 * Downloads, verifies and installs the pinned FFmpeg build for one runtime identifier into the
 * layout FfmpegManagedPaths defines. InstallAsync lets one install per instance run at a time and
 * can tie the run to a connectivity scope. InstallCoreAsync then takes a cross-process lock file,
 * clears leftovers and builds a new generation in a staging folder. Both archives are streamed
 * with a size cap and a SHA-256 check, then extracted and hashed again into a receipt. The folder
 * is renamed into place before the receipt replaces current.json, and until that move a failure
 * removes what was created.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Client;

namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>
/// TotalBytes carries the response's Content-Length and is null when the server sends none; stages
/// other than downloads report 0 bytes.
/// </summary>
public sealed record FfmpegInstallProgress(string Stage, long BytesReceived, long? TotalBytes);

public sealed record FfmpegInstallResult(
    string Version,
    string RuntimeIdentifier,
    string ExecutablePath,
    string LicensePath);

public sealed class FfmpegProvisioner : IDisposable
{
    /// <summary>
    /// 256 MiB, 268,435,456 bytes, applied to each archive separately.
    /// </summary>
    private const long MaxAssetBytes = 256L * 1024 * 1024;
    private readonly IConnectivityService? _connectivity;
    private readonly HttpClient _http;
    /// <summary>
    /// Guards installs within this instance; other processes are kept out by the lock file instead.
    /// </summary>
    private readonly SemaphoreSlim _installGate = new(1, 1);
    private readonly string _runtimeIdentifier;
    /// <summary>
    /// True only for instances from CreateDefault, which builds its own HttpClient; Dispose
    /// releases the client only in that case.
    /// </summary>
    private readonly bool _ownsHttp;

    public FfmpegProvisioner(
        HttpClient http,
        FfmpegReleaseManifest manifest,
        string runtimeIdentifier,
        IConnectivityService? connectivity = null)
        : this(http, manifest, runtimeIdentifier, false, connectivity)
    {
    }

    private FfmpegProvisioner(
        HttpClient http,
        FfmpegReleaseManifest manifest,
        string runtimeIdentifier,
        bool ownsHttp,
        IConnectivityService? connectivity)
    {
        _connectivity = connectivity;
        _http = http;
        Manifest = manifest;
        _runtimeIdentifier = runtimeIdentifier;
        _ownsHttp = ownsHttp;
        // The result is discarded; the call makes any exception GetRelease raises for this
        // identifier surface at construction.
        manifest.GetRelease(runtimeIdentifier);
    }

    public FfmpegReleaseManifest Manifest { get; }

    public static FfmpegProvisioner CreateDefault(IConnectivityService? connectivity = null)
        => new(
            new HttpClient { Timeout = TimeSpan.FromMinutes(10) },
            FfmpegReleaseManifest.Default,
            FfmpegReleaseManifest.CurrentRuntimeIdentifier(),
            true,
            connectivity);

    public async Task<FfmpegInstallResult> InstallAsync(
        string? root = null,
        IProgress<FfmpegInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // With a connectivity service, the scope's token governs the rest of the run; otherwise
        // the caller's token is used as is.
        using var operation = _connectivity is null
            ? null
            : new ConnectivityOperationScope(_connectivity, cancellationToken);
        var token = operation?.Token ?? cancellationToken;
        try
        {
            operation?.ThrowIfUnavailable();
            await _installGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Checked again after the gate is acquired, because connectivity can change while
                // another install holds it.
                operation?.ThrowIfUnavailable();
                return await InstallCoreAsync(root, progress, token).ConfigureAwait(false);
            }
            finally
            {
                _installGate.Release();
            }
        }
        catch (OperationCanceledException) when (operation is not null)
        {
            // If the scope reports connectivity as unavailable, its exception replaces the
            // cancellation; otherwise the cancellation is rethrown.
            operation.ThrowIfUnavailable();
            throw;
        }
    }

    private async Task<FfmpegInstallResult> InstallCoreAsync(
        string? root,
        IProgress<FfmpegInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null root uses DefaultRoot; making it absolute fixes the returned paths and the lock
        // location.
        root = Path.GetFullPath(root ?? FfmpegManagedPaths.DefaultRoot);
        var release = Manifest.GetRelease(_runtimeIdentifier);
        var platformRoot = FfmpegManagedPaths.GetPlatformRoot(root, Manifest.Version, _runtimeIdentifier);
        var installsRoot = FfmpegManagedPaths.GetInstallsRoot(root, Manifest.Version, _runtimeIdentifier);
        // Creating installs also creates the platform folder that holds the lock file and the
        // receipt.
        Directory.CreateDirectory(installsRoot);
        // FileShare.None makes a second process's open fail at once with IOException rather than
        // wait; the lock is held until this method returns, covering cleanup, staging and commit.
        await using var installLock = AcquireInstallLock(platformRoot);
        RemoveStaleStagingDirectories(installsRoot);
        // The current generation is read before pruning so the folder current.json points to is
        // never deleted.
        var currentGeneration = FfmpegManagedPaths.TryGetCurrentGeneration(
            root, Manifest.Version, _runtimeIdentifier);
        RemoveExpiredGenerations(installsRoot, currentGeneration);

        // One fresh GUID names the staging folder, the final folder and the temp receipt, so the
        // CreateNew opens below never meet an earlier attempt's files.
        var generation = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(installsRoot, ".staging-" + generation);
        var installed = Path.Combine(installsRoot, generation);
        var receiptTemp = Path.Combine(platformRoot, ".current-" + generation + ".tmp");
        Directory.CreateDirectory(staging);
        var binaryArchive = Path.Combine(staging, "ffmpeg.gz");
        var licenseArchive = Path.Combine(staging, "LICENSE.gz");
        var executable = Path.Combine(staging, FfmpegManagedPaths.ExecutableName);
        var license = Path.Combine(staging, "LICENSE.ffmpeg-static");
        var committed = false;

        try
        {
            // Both archives are checked against the manifest hashes before anything is extracted.
            await DownloadVerifiedAsync(release.BinaryUri, release.BinarySha256, binaryArchive,
                "Downloading FFmpeg", progress, cancellationToken);
            await DownloadVerifiedAsync(release.LicenseUri, release.LicenseSha256, licenseArchive,
                "Downloading license", progress, cancellationToken);
            progress?.Report(new FfmpegInstallProgress("Extracting", 0, null));
            await DecompressAsync(binaryArchive, executable, cancellationToken);
            await DecompressAsync(licenseArchive, license, cancellationToken);
            // Removing the archives leaves only the two files a generation folder needs when it is
            // renamed.
            File.Delete(binaryArchive);
            File.Delete(licenseArchive);

            if (!OperatingSystem.IsWindows())
            {
                // Mode 0755; GetStatus later requires the owner execute bit.
                File.SetUnixFileMode(executable,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }

            progress?.Report(new FfmpegInstallProgress("Verifying installation", 0, null));
            // Holds the manifest's archive hashes and fresh hashes of the extracted files;
            // GetStatus checks the former against the manifest and the latter against the files on
            // disk.
            var receipt = new FfmpegInstallationReceipt(
                Manifest.Version,
                _runtimeIdentifier,
                generation,
                release.BinarySha256,
                release.LicenseSha256,
                FfmpegManagedPaths.HashFile(executable),
                FfmpegManagedPaths.HashFile(license));
            cancellationToken.ThrowIfCancellationRequested();
            // The folder is renamed first, then the receipt is written to a temp file and moved
            // over current.json, so current.json never names an incomplete folder; once that move
            // succeeds the install counts as committed.
            Directory.Move(staging, installed);
            await WriteReceiptAsync(receiptTemp, receipt, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(receiptTemp,
                FfmpegManagedPaths.GetCurrentReceiptPath(root, Manifest.Version, _runtimeIdentifier),
                true);
            committed = true;
            progress?.Report(new FfmpegInstallProgress("Installed", 0, null));
            return new FfmpegInstallResult(
                Manifest.Version,
                _runtimeIdentifier,
                Path.Combine(installed, FfmpegManagedPaths.ExecutableName),
                Path.Combine(installed, FfmpegManagedPaths.LicenseFileName));
        }
        finally
        {
            // Staging is gone after a successful rename, so this is then a no-op; the new
            // generation folder is removed only when current.json was never replaced.
            TryDeleteDirectory(staging);
            TryDeleteFile(receiptTemp);
            if (!committed)
                TryDeleteDirectory(installed);
        }
    }

    private async Task DownloadVerifiedAsync(
        Uri uri,
        string expectedSha256,
        string outputPath,
        string stage,
        IProgress<FfmpegInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var response = await _http.GetAsync(
            uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length passes this check; the running byte count in the loop still
        // enforces the cap.
        if (response.Content.Headers.ContentLength is > MaxAssetBytes)
            throw new InvalidDataException("FFmpeg asset exceeds the 256 MiB download limit.");

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var destination = new FileStream(
            outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (read == 0) break;
            total += read;
            // Checked before hashing or writing, so a read that pushes the total past 268,435,456
            // bytes throws without writing those bytes.
            if (total > MaxAssetBytes)
                throw new InvalidDataException("FFmpeg asset exceeds the 256 MiB download limit.");
            hasher.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
            progress?.Report(new FfmpegInstallProgress(stage, total, response.Content.Headers.ContentLength));
        }

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // A mismatch is found only after the whole file is written; the file is then removed with
        // the staging folder.
        var actual = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"FFmpeg asset SHA-256 mismatch. Expected {expectedSha256}, received {actual}.");
        }
    }

    private static async Task DecompressAsync(
        string archivePath,
        string outputPath,
        CancellationToken cancellationToken)
    {
        await using var archive = File.OpenRead(archivePath);
        await using var gzip = new GZipStream(archive, CompressionMode.Decompress);
        await using var output = new FileStream(
            outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        await gzip.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static FileStream AcquireInstallLock(string platformRoot)
    {
        try
        {
            return new FileStream(Path.Combine(platformRoot, ".install.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            throw new IOException("Another FFmpeg installation is already in progress.", exception);
        }
    }

    private static async Task WriteReceiptAsync(
        string path,
        FfmpegInstallationReceipt receipt,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            4096, FileOptions.WriteThrough | FileOptions.Asynchronous);
        await System.Text.Json.JsonSerializer.SerializeAsync(
            stream, receipt, FfmpegManagedPaths.ReceiptJsonOptions, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Flush(true) pushes the data to disk, so the receipt is durable before it replaces
        // current.json.
        stream.Flush(true);
    }

    private static void RemoveStaleStagingDirectories(string installsRoot)
    {
        // ".staging-" names are never valid GUIDs, so generation pruning skips them and this pass
        // removes them; it runs under the install lock, so no running install still owns them.
        foreach (var directory in Directory.EnumerateDirectories(installsRoot, ".staging-*"))
            TryDeleteDirectory(directory);
    }

    private static void RemoveExpiredGenerations(string installsRoot, string? currentGeneration)
    {
        // A generation is deleted only when it is not current, is named by an N-format GUID and
        // was last written over seven days ago; a replaced one written eight days ago goes, one
        // written yesterday stays.
        var expiredBefore = DateTime.UtcNow - TimeSpan.FromDays(7);
        foreach (var directory in Directory.EnumerateDirectories(installsRoot))
        {
            var name = Path.GetFileName(directory);
            if (string.Equals(name, currentGeneration, StringComparison.Ordinal)
                || !Guid.TryParseExact(name, "N", out _)
                || Directory.GetLastWriteTimeUtc(directory) >= expiredBefore)
            {
                continue;
            }

            TryDeleteDirectory(directory);
        }
    }

    /// <summary>
    /// Errors are swallowed so cleanup never replaces the exception that triggered it; a folder
    /// that cannot be deleted waits for a later pass.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
        }
    }

    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    public void Dispose()
    {
        // Disposing the gate makes the instance unusable afterwards.
        _installGate.Dispose();
        if (_ownsHttp)
            _http.Dispose();
    }
}
