using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.MetadataEnrichment.AudioFingerprinting;

/// <summary>
/// Computes an Acoustic Fingerprint (AcoustID) using the <c>fpcalc</c> (Chromaprint) command-line tool.
/// See https://acoustid.org/fpcalc for download. If <c>fpcalc</c> is not available, fingerprinting
/// gracefully returns <c>null</c>.
/// </summary>
public class ChromaprintService(ILogger<ChromaprintService> logger)
{
    /// <summary>
    /// Runs <c>fpcalc</c> against <paramref name="filePath"/> and returns the computed fingerprint
    /// alongside the track duration, or <c>null</c> if Chromaprint is unavailable/failed.
    /// </summary>
    public async Task<FingerprintResult?> ComputeAsync(string filePath, CancellationToken ct)
    {
        var fpcalcPath = FindFpcalc();
        if (fpcalcPath is null)
        {
            logger.LogDebug("fpcalc not found; audio fingerprinting skipped for {File}", filePath);
            return null;
        }

        try
        {
            var startInfo = CreateStartInfo(fpcalcPath, filePath);

            using var process = new Process { StartInfo = startInfo };
            process.Start();

            // Both pipes are drained concurrently before waiting for exit; reading one at a time,
            // or waiting first, can stall fpcalc once a pipe buffer fills.
            var outputTask = process.StandardOutput.ReadToEndAsync(ct);
            var errorTask = process.StandardError.ReadToEndAsync(ct);
            await Task.WhenAll(outputTask, errorTask);
            await process.WaitForExitAsync(ct);

            if (process.ExitCode != 0)
            {
                logger.LogWarning("fpcalc exited {Code} for {File}: {Err}", process.ExitCode, filePath, errorTask.Result.Trim());
                return null;
            }

            return ParseOutput(outputTask.Result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming a null result in the
            // general handler below.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Chromaprint fingerprinting failed for {File}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Builds the <see cref="ProcessStartInfo"/> used to invoke <c>fpcalc</c>.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string fpcalcPath, string filePath) =>
        new()
        {
            FileName = fpcalcPath,
            ArgumentList = { filePath },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

    /// <summary>
    /// Whether a usable <c>fpcalc</c> binary can be located on this machine. Mirrors the lookup used
    /// when actually computing a fingerprint.
    /// </summary>
    public bool IsFpcalcAvailable() => FindFpcalc() is not null;

    private static string? FindFpcalc() => Locate(
        CurrentPlatform(),
        AppContext.BaseDirectory,
        Environment.GetEnvironmentVariable("PATH"),
        fileExists: File.Exists);

    /// <summary>
    /// Any platform that is neither Windows nor macOS is searched as Linux.
    /// </summary>
    private static FpcalcPlatform CurrentPlatform() =>
        OperatingSystem.IsWindows() ? FpcalcPlatform.Windows
        : OperatingSystem.IsMacOS() ? FpcalcPlatform.MacOS
        : FpcalcPlatform.Linux;

    /// <summary>
    /// Searches the known install locations (and <paramref name="pathVariable"/>) for <c>fpcalc</c>
    /// belonging to <paramref name="platform"/>, returning the first that <paramref name="fileExists"/>
    /// reports as present, or <c>null</c>.
    /// </summary>
    internal static string? Locate(
        FpcalcPlatform platform,
        string appDirectory,
        string? pathVariable,
        Func<string, bool> fileExists)
    {
        var isWindows = platform == FpcalcPlatform.Windows;
        var fileName = isWindows ? "fpcalc.exe" : "fpcalc";
        var directorySeparator = isWindows ? '\\' : '/';

        var platformCandidateDirectories = platform switch
        {
            FpcalcPlatform.Windows => new[] { "C:\\Program Files\\fpcalc", "C:\\Program Files (x86)\\fpcalc" },
            FpcalcPlatform.MacOS => new[] { "/opt/homebrew/bin", "/usr/local/bin" },
            _ => new[] { "/usr/bin", "/usr/local/bin" }
        };

        var pathSeparator = isWindows ? ';' : ':';
        // A missing PATH yields no entries, and empty segments such as those in "a::b" are
        // dropped.
        var pathEntries = (pathVariable ?? string.Empty).Split(pathSeparator, StringSplitOptions.RemoveEmptyEntries);

        // Search order decides which binary wins: the app directory first, then the platform's
        // usual install folders, then each PATH entry in order.
        string[] candidateDirectories = [
            appDirectory,
            .. platformCandidateDirectories,
            .. pathEntries
        ];

        // Trailing separators are trimmed so "/usr/bin/" becomes "/usr/bin/fpcalc", not
        // "/usr/bin//fpcalc".
        return candidateDirectories
            .Select(directory => $"{directory.TrimEnd('\\', '/')}{directorySeparator}{fileName}")
            .FirstOrDefault(fileExists);
    }

    internal static FingerprintResult? ParseOutput(string output)
    {
        int? duration = null;
        string? fingerprint = null;

        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Trimming also strips the trailing '\r' left by Windows line endings.
            var trimmed = line.Trim();

            // A DURATION value that isn't an integer is ignored; a repeated key keeps its last
            // value.
            if (trimmed.StartsWith("DURATION=", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(trimmed["DURATION=".Length..], out var parsedDuration))
            {
                duration = parsedDuration;
            }
            else if (trimmed.StartsWith("FINGERPRINT=", StringComparison.OrdinalIgnoreCase))
            {
                fingerprint = trimmed["FINGERPRINT=".Length..];
            }
        }

        // Both values are required; output lacking either, or with an empty fingerprint, yields
        // null.
        if (duration is null || string.IsNullOrEmpty(fingerprint))
        {
            return null;
        }

        return new FingerprintResult(duration.Value, fingerprint);
    }
}

public record FingerprintResult(int DurationSeconds, string Fingerprint);
