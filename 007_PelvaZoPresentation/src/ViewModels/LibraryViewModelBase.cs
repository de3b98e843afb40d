using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// What the library view models of both desktop front ends share: the scan state a scan running
/// elsewhere reports into, the status, enrichment and breadcrumb texts, and the library-follow
/// preferences read from UserPreferences.
/// </summary>
public abstract partial class LibraryViewModelBase : ObservableObject, ILibraryScanProgressSink
{
    private IDbContextFactory<PelvaZoDbContext>? _preferencesFactory;

    [ObservableProperty] private bool isScanning;
    [ObservableProperty] private int scanProgress;
    [ObservableProperty] private string scanStatusDetail = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string breadcrumbText = string.Empty;

    [ObservableProperty] private bool isEnriching;
    [ObservableProperty] private string enrichStatusDetail = string.Empty;
    [ObservableProperty] private bool isBackgroundEnriching;
    [ObservableProperty] private string backgroundEnrichStatusText = string.Empty;
    [ObservableProperty] private bool isBackgroundAutoAccepting;
    [ObservableProperty] private string backgroundAutoAcceptStatusText = string.Empty;

    [ObservableProperty] private bool trackActiveSongInLibrary = true;
    [ObservableProperty] private bool alwaysRevealPlayingSongInLibrary;

    /// <summary>
    /// Raised when either library-follow preference changes.
    /// </summary>
    public event EventHandler? LibraryFollowSettingsChanged;

    partial void OnTrackActiveSongInLibraryChanged(bool value) =>
        LibraryFollowSettingsChanged?.Invoke(this, EventArgs.Empty);

    partial void OnAlwaysRevealPlayingSongInLibraryChanged(bool value) =>
        LibraryFollowSettingsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Keeps the factory the preferences are read from and starts the first read.
    /// </summary>
    protected void InitializeLibraryFollowPreferences(IDbContextFactory<PelvaZoDbContext> factory)
    {
        _preferencesFactory = factory;
        _ = RefreshLibraryFollowPreferencesAsync();
    }

    /// <summary>
    /// Re-reads the library-follow preferences from the lowest-Id preferences row; with no row,
    /// no factory or a failed read the current values stay.
    /// </summary>
    public async Task RefreshLibraryFollowPreferencesAsync()
    {
        if (_preferencesFactory is null) return;
        try
        {
            await using var db = await _preferencesFactory.CreateDbContextAsync();
            var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync();
            if (prefs is null) return;
            TrackActiveSongInLibrary = prefs.TrackActiveSongInLibrary;
            AlwaysRevealPlayingSongInLibrary = prefs.AlwaysRevealPlayingSongInLibrary;
        }
        catch (Exception) { /* preference loading is best-effort */ }
    }

    public virtual void BeginExternalScan(string folderName)
    {
        IsScanning = true;
        ScanProgress = 0;
        ScanStatusDetail = $"Scanning: {folderName}";
    }

    public virtual void UpdateExternalScanProgress(string folderName, int processed, int total)
    {
        ScanProgress = total > 0 ? (int)(100.0 * processed / total) : 0;
        ScanStatusDetail = $"Scanning: {folderName} ({processed}/{total})";
    }

    public virtual void EndExternalScan(string folderName, int totalFound)
    {
        IsScanning = false;
        ScanProgress = 0;
        ScanStatusDetail = string.Empty;
        StatusMessage = $"Scan complete: {totalFound} tracks found in {folderName}.";
    }

    /// <summary>
    /// Reloads the track list of the current view.
    /// </summary>
    public abstract Task LoadTracksAsync();
}
