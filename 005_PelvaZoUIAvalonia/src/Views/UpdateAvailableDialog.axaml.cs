/*
 * Presents an update check result as a modal window and records the user's choice in
 * SelectedAction for the caller to read after the window closes. The result-taking constructor
 * copies the fields into read-only properties and binds the window to itself. The buttons set the
 * action and close. The primary button either hands the update back to the caller or opens a
 * release or download link in the system shell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using PelvaZo.Services;

namespace PelvaZo.UI.Avalonia.Views;

public partial class UpdateAvailableDialog : Window
{
    private string? _downloadUrl;
    private string? _releasePageUrl;

    public string CurrentVersion { get; private set; } = string.Empty;

    public string LatestVersion { get; private set; } = string.Empty;

    public string PrimaryActionLabel { get; private set; } = "OK";

    public UpdateAvailableDialog()
    {
        InitializeComponent();
    }

    public UpdateAvailableDialog(UpdateCheckResult result) : this()
    {
        _downloadUrl = result.DownloadUrl;
        _releasePageUrl = result.ReleaseUrl;
        // Keeps the raw latest version, which may be null, unlike LatestVersion below.
        VersionToSkip = result.LatestVersion;
        CurrentVersion = result.CurrentVersion;
        // Falls back to the current version, so the display never shows an empty latest version.
        LatestVersion = result.LatestVersion ?? result.CurrentVersion;
        Message = result.Message;
        IsMandatory = result.IsMandatory;
        CanAutoUpdate = result.CanAutoUpdate;
        UpdateReadyToInstall = result.UpdateReadyToInstall;
        PrimaryActionLabel = UpdateAvailableDialogActionPolicy.GetPrimaryActionLabel(
            result.CanAutoUpdate,
            result.UpdateReadyToInstall,
            result.ReleaseUrl,
            result.DownloadUrl);
        // Binds the markup to this window's own properties.
        DataContext = this;
    }

    public string? Message { get; private set; }

    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    public bool IsMandatory { get; private set; }

    public bool CanAutoUpdate { get; private set; }

    public bool UpdateReadyToInstall { get; private set; }

    /// <summary>
    /// A mandatory update hides both Skip and Later, so the primary button is the only choice
    /// offered.
    /// </summary>
    public bool ShowSkipButton => !IsMandatory;

    public bool ShowLaterButton => !IsMandatory;

    public string? VersionToSkip { get; private set; }

    public UpdateAvailableDialogAction SelectedAction { get; private set; }

    private void Skip_Click(object? sender, RoutedEventArgs e)
    {
        SelectedAction = UpdateAvailableDialogAction.SkipVersion;
        Close();
    }

    private void Later_Click(object? sender, RoutedEventArgs e)
    {
        // Leaves SelectedAction at its default value.
        Close();
    }

    private void PrimaryAction_Click(object? sender, RoutedEventArgs e)
    {
        if (CanAutoUpdate)
        {
            SelectedAction = UpdateReadyToInstall
                ? UpdateAvailableDialogAction.InstallReadyToInstallUpdate
                : UpdateAvailableDialogAction.StartUpdate;
            Close();
            return;
        }

        // Prefers the release page; a null or whitespace release URL falls back to the download
        // URL.
        var url = string.IsNullOrWhiteSpace(_releasePageUrl) ? _downloadUrl : _releasePageUrl;
        if (!string.IsNullOrWhiteSpace(url))
        {
            SelectedAction = UpdateAvailableDialogAction.OpenDownloadPage;
            // Shell execution lets the operating system open the URL with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        // With no usable URL, the window closes without changing SelectedAction.
        Close();
    }
}
