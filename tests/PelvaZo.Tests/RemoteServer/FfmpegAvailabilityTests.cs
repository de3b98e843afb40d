/*
 * Runs FfmpegAvailabilityChecker against real files. The first test needs ffmpeg on the machine's
 * PATH; the second uses a temp file that exists but is not ffmpeg.
 */
using PelvaZo.Remote.Server.Transcoding;

namespace PelvaZo.Tests.RemoteServer;

/// <summary>The FFmpeg status the remote-server settings show.</summary>
public class FfmpegAvailabilityTests
{
    [Fact]
    public async Task Ffmpeg_on_the_path_is_found_and_runs_when_none_is_configured_or_managed()
    {
        // The configured path does not exist and the managed resolver returns null, so PATH is the
        // only place left.
        var resolver = new FfmpegExecutableResolver(configuredPath: "/no/such/ffmpeg", managedPathResolver: () => null);

        var status = await new FfmpegAvailabilityChecker().CheckAsync(resolver);

        Assert.True(status.IsAvailable, status.Error);
        Assert.Equal("PATH", status.Source);
        Assert.False(string.IsNullOrEmpty(status.Version));
        Assert.Contains("is ready", FfmpegStatusPresentation.Describe(status, FfmpegManagedPaths.GetDefaultStatus()));
    }

    [Fact]
    public async Task A_configured_file_that_is_not_ffmpeg_is_reported_unavailable()
    {
        // GetTempFileName creates the file, so the configured path exists; the reported source
        // shows the checker did not fall back to PATH.
        var notFfmpeg = Path.GetTempFileName();
        try
        {
            var status = await new FfmpegAvailabilityChecker().CheckAsync(new FfmpegExecutableResolver(notFfmpeg, () => null));

            Assert.False(status.IsAvailable);
            Assert.Equal("configured path", status.Source);
            Assert.NotNull(status.Error);
        }
        finally
        {
            File.Delete(notFfmpeg);
        }
    }
}
