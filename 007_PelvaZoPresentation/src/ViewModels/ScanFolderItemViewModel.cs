/*
 * Wraps one library folder for display, holding its track count, scan progress and two toggle
 * flags, and passes user actions back through three callbacks supplied by the owner. Changing
 * IsEnabled or RescanOnStartup calls the toggle callback with the folder id and both current
 * flags; the constructor sets both flags with that callback suppressed. While IsScanning is true,
 * the scan and remove commands both report that they cannot run. The last-scan time is shown as
 * relative text and is reset by UpdateAfterScan.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// ViewModel wrapper for a single library track folder.
/// </summary>
public partial class ScanFolderItemViewModel : ObservableObject
{
    public int Id { get; }
    public string FolderPath { get; }
    public string FolderName { get; }

    /// <summary>
    /// TrackCount and IsPending both notify TrackCountDisplay, so the "Pending" or "N tracks" text
    /// refreshes when either changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrackCountDisplay))]
    private int trackCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrackCountDisplay))]
    private bool isPending;

    /// <summary>UI-facing shortcut text derived from <see cref="TrackCount"/> and <see cref="IsPending"/>.</summary>
    public string TrackCountDisplay => IsPending ? "Pending" : $"{TrackCount} tracks";

    [ObservableProperty]
    private string lastScannedDisplay;

    [ObservableProperty]
    private bool isEnabled;

    [ObservableProperty]
    private bool rescanOnStartup;

    [ObservableProperty]
    private bool isScanning;

    [ObservableProperty]
    private int scanProgressPercent;

    [ObservableProperty]
    private string scanStatusText = string.Empty;

    public IAsyncRelayCommand ScanNowCommand { get; }
    public IRelayCommand RemoveCommand { get; }

    /// <summary>
    /// Receives the folder id, then IsEnabled, then RescanOnStartup, as the two toggle handlers
    /// below pass them.
    /// </summary>
    private readonly Action<int, bool, bool> _onToggleChanged;
    private readonly Func<ScanFolderItemViewModel, Task> _onScanNow;
    private readonly Action<ScanFolderItemViewModel> _onRemove;

    /// <summary>
    /// While true, the two toggle handlers return without calling the toggle callback.
    /// </summary>
    private bool _suppressToggleCallback;

    public ScanFolderItemViewModel(
        LibraryFolder folder,
        int trackCount,
        Action<int, bool, bool> onToggleChanged,
        Func<ScanFolderItemViewModel, Task> onScanNow,
        Action<ScanFolderItemViewModel> onRemove)
    {
        this.Id = folder.Id;
        this.FolderPath = folder.FolderPath;
        this.FolderName = folder.FolderName;
        this.trackCount = trackCount;
        this.lastScannedDisplay = FormatLastScanned(folder.LastScannedAt);
        this._onToggleChanged = onToggleChanged;
        this._onScanNow = onScanNow;
        this._onRemove = onRemove;

        // Suppress callbacks while constructor initializes toggle values
        this._suppressToggleCallback = true;
        this.isEnabled = folder.IsEnabled;
        this.rescanOnStartup = folder.RescanOnStartup;
        this._suppressToggleCallback = false;

        // Both CanExecute predicates read IsScanning and are re-queried from OnIsScanningChanged.
        this.ScanNowCommand = new AsyncRelayCommand(() => _onScanNow.Invoke(this), () => !IsScanning);
        this.RemoveCommand = new RelayCommand(() => _onRemove.Invoke(this), () => !IsScanning);
    }

    partial void OnIsEnabledChanged(bool value)
    {
        if (_suppressToggleCallback) return;
        // The new value is sent together with the current value of the other flag, so every call
        // carries both settings.
        _onToggleChanged.Invoke(this.Id, value, RescanOnStartup);
    }

    partial void OnRescanOnStartupChanged(bool value)
    {
        if (_suppressToggleCallback) return;
        _onToggleChanged.Invoke(this.Id, IsEnabled, value);
    }

    partial void OnIsScanningChanged(bool value)
    {
        // Without these calls, bound controls would keep the commands' earlier enabled state after
        // a scan starts or ends.
        ScanNowCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Call after a scan completes to update the displayed values.</summary>
    public void UpdateAfterScan(int newTrackCount)
    {
        this.TrackCount = newTrackCount;
        // Stamps the current UTC time, so the display reads "Today".
        this.LastScannedDisplay = FormatLastScanned(DateTime.UtcNow);
    }

    /// <summary>
    /// The value is treated as UTC. For example, 3.5 days ago gives "3 days ago", 15 days gives "2
    /// week(s) ago", and 30 days or more gives a short date. A future time gives a negative
    /// difference and shows "Today".
    /// </summary>
    private static string FormatLastScanned(DateTime? dt)
    {
        if (dt == null)
        {
            return "Never";
        }

        TimeSpan diff = DateTime.UtcNow - dt.Value;
        if (diff.TotalDays < 1)
        {
            return "Today";
        }

        if (diff.TotalDays < 2)
        {
            return "Yesterday";
        }

        if (diff.TotalDays < 7)
        {
            return $"{(int)diff.TotalDays} days ago";
        }

        if (diff.TotalDays < 30)
        {
            return $"{(int)(diff.TotalDays / 7)} week(s) ago";
        }

        // SpecifyKind marks the value as UTC before conversion, so a value with Unspecified kind
        // is still shifted to local time.
        return DateTime.SpecifyKind(dt.Value, DateTimeKind.Utc).ToLocalTime().ToString("d");
    }
}
