/*
 * Chooses the update dialog's primary button label from auto-update support, install readiness and
 * available links.
 */
namespace PelvaZo.UI.Avalonia.Views;

internal static class UpdateAvailableDialogActionPolicy
{
    internal static string GetPrimaryActionLabel(bool canAutoUpdate, bool updateReadyToInstall, string? releaseUrl, string? downloadUrl)
    {
        if (!canAutoUpdate)
        {
            // Without auto-update, a release page link wins over a download link, and
            // whitespace-only URLs count as missing.
            if (string.IsNullOrWhiteSpace(releaseUrl))
            {
                return !string.IsNullOrWhiteSpace(downloadUrl) ? "Download" : "OK";
            }

            return "Open Release Page";
        }

        // Links are ignored when auto-update is possible.
        return updateReadyToInstall ? "Restart to Install" : "Download & Install";
    }
}
