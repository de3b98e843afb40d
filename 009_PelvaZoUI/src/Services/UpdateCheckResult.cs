/*
 * Outcome of one update check; on failure ErrorMessage holds the reason and the link fields may be
 * null.
 */
using System.Runtime.CompilerServices;

namespace PelvaZo.UI.Services;

public record UpdateCheckResult(bool UpdateAvailable, string CurrentVersion, string LatestVersion, string ReleaseUrl, string DownloadUrl, string Message, bool IsMandatory, string MinimumSupportedVersion, string ErrorMessage);
