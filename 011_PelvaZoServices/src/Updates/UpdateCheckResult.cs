namespace PelvaZo.Services;

/// <summary>
/// Outcome of one update check; ErrorMessage is null only when the server answered with a usable
/// payload. CanAutoUpdate tells that the update can be downloaded and applied in place, and
/// UpdateReadyToInstall that it already has been downloaded.
/// </summary>
public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    string CurrentVersion,
    string? LatestVersion,
    string? ReleaseUrl,
    string? DownloadUrl,
    string? Message,
    bool IsMandatory,
    string? MinimumSupportedVersion,
    string? ErrorMessage)
{
    public bool CanAutoUpdate { get; init; }
    public bool UpdateReadyToInstall { get; init; }
}
