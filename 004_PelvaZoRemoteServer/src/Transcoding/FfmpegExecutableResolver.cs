namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>
/// Finds the FFmpeg executable to run: the configured path first, then the managed (pinned)
/// installation, then "ffmpeg" on the PATH.
/// </summary>
public sealed class FfmpegExecutableResolver(string? configuredPath, Func<string?> managedPathResolver)
{
    /// <summary>The executable and where it was found; null when none of the three has one.</summary>
    public (string Path, string Source)? Resolve()
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
            return (configuredPath, "configured path");
        if (managedPathResolver() is { } managed && File.Exists(managed))
            return (managed, "managed installation");
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = System.IO.Path.Combine(dir, name);
            if (File.Exists(candidate))
                return (candidate, "PATH");
        }

        return null;
    }
}
