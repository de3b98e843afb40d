namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>One line for the settings page on which FFmpeg transcoding will use.</summary>
public static class FfmpegStatusPresentation
{
    public static string Describe(FfmpegRuntimeStatus runtime, FfmpegInstallationStatus installation) => runtime.IsAvailable
        ? $"FFmpeg {runtime.Version ?? "(unknown version)"} is ready ({runtime.Source}: {runtime.ExecutablePath})."
        : $"FFmpeg is not available: {runtime.Error} Managed installation: {installation.Message}";
}
