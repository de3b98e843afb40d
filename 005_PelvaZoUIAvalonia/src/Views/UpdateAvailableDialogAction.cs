namespace PelvaZo.UI.Avalonia.Views;

/// <summary>What the user chose in the update dialog; None when it was closed with "Later".</summary>
public enum UpdateAvailableDialogAction
{
    None,
    SkipVersion,
    StartUpdate,
    InstallReadyToInstallUpdate,
    OpenDownloadPage
}
