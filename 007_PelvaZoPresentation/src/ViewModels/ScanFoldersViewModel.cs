/*
 * Manages the library folder cards: it loads stored folders with their track counts, adds a folder
 * picked in a dialog and scans it in the background, rescans a folder on demand, saves toggle
 * changes and removes a folder once the View confirms. Each card gets callbacks that route its
 * toggle, scan-now and remove actions back into this class. Scans report progress to the card and
 * to the shared ILibraryScanProgressSink through BeginExternalScan, UpdateExternalScanProgress and
 * EndExternalScan, and a successful scan ends by asking the sink to reload its tracks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Presentation.ViewModels;

public partial class ScanFoldersViewModel : ObservableObject
{
    private readonly ILibraryFolderService _folderService;
    private readonly ILibraryScanner _scanner;
    private readonly ILogger<ScanFoldersViewModel> _logger;
    /// <summary>
    /// Receives begin, progress and end notices for scans started here, and reloads its tracks
    /// after a scan succeeds.
    /// </summary>
    private readonly ILibraryScanProgressSink _library;
    private readonly IFileDialogService _fileDialogService;
    private readonly IUiDispatcher _dispatcher;

    public ScanFoldersViewModel(
        ILibraryFolderService folderService,
        ILibraryScanner scanner,
        ILogger<ScanFoldersViewModel> logger,
        ILibraryScanProgressSink library,
        IFileDialogService fileDialogService,
        IUiDispatcher dispatcher)
    {
        _folderService = folderService;
        _scanner = scanner;
        _logger = logger;
        _library = library;
        _fileDialogService = fileDialogService;
        _dispatcher = dispatcher;

        // The command's task completes once the pending card is added, because the scan it starts
        // is discarded rather than awaited.
        AddFolderCommand = new AsyncRelayCommand(AddFolderAsync);
    }

    public ObservableCollection<ScanFolderItemViewModel> Folders { get; } = [];

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isLoading;

    public IAsyncRelayCommand AddFolderCommand { get; }

    /// <summary>
    /// Raised when a folder remove requires user confirmation. The View subscribes
    /// to this event and shows a themed modal dialog.
    /// </summary>
    public event EventHandler<ScanFolderItemViewModel>? ConfirmRemoveRequested;

    /// <summary>
    /// Exceptions, including cancellation, propagate to the caller; the finally block still clears
    /// IsLoading.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        try
        {
            // All folder/track counts are loaded in the background; only the
            // ObservableCollection update is marshalled to the UI thread.
            var folders = await _folderService.GetAllFoldersAsync(ct);
            var items = new List<ScanFolderItemViewModel>();
            // Track counts are fetched one folder at a time, so there is one awaited service call
            // per folder before anything reaches the UI.
            foreach (var folder in folders)
            {
                var trackCount = await _folderService.GetTrackCountAsync(folder.Id, ct);
                items.Add(CreateItemViewModel(folder, trackCount));
            }
            // The list is built off the collection and swapped in with one Clear-then-Add pass
            // inside a single dispatcher call.
            await _dispatcher.InvokeAsync(() =>
            {
                Folders.Clear();
                foreach (var item in items) Folders.Add(item);
            });
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Toggle saves are discarded tasks, so their errors surface only through StatusMessage. Remove
    /// only raises ConfirmRemoveRequested, and without a subscriber nothing happens; the card
    /// leaves Folders in ConfirmRemoveAsync.
    /// </summary>
    private ScanFolderItemViewModel CreateItemViewModel(LibraryFolder folder, int trackCount) =>
        new(folder, trackCount,
            onToggleChanged: (id, isEnabled, rescan) => _ = OnToggleChangedAsync(id, isEnabled, rescan),
            onScanNow: OnScanNowAsync,
            onRemove: item => ConfirmRemoveRequested?.Invoke(this, item));

    /// <summary>
    /// Same callbacks as CreateItemViewModel, but the card starts at zero tracks with IsPending and
    /// IsScanning set, so it shows progress before the first report arrives.
    /// </summary>
    private ScanFolderItemViewModel CreatePendingItemViewModel(LibraryFolder folder) =>
        new(folder, trackCount: 0,
            onToggleChanged: (id, isEnabled, rescan) => _ = OnToggleChangedAsync(id, isEnabled, rescan),
            onScanNow: OnScanNowAsync,
            onRemove: item => ConfirmRemoveRequested?.Invoke(this, item))
        {
            IsPending = true,
            IsScanning = true
        };

    private async Task AddFolderAsync()
    {
        var path = await _fileDialogService.PickFolderAsync("Select a folder to add to your library");

        // A null or blank path is treated as a cancelled pick, and StatusMessage is left
        // unchanged.
        if (string.IsNullOrWhiteSpace(path))
            return;

        StatusMessage = "Adding folder...";

        LibraryFolder folder;
        try
        {
            folder = await _folderService.AddFolderAsync(path);
        }
        catch (Exception ex)
        {
            // On failure no card is added and no scan starts.
            StatusMessage = $"Error adding folder: {ex.Message}";
            return;
        }

        // Add pending card immediately — UI shows it with a progress indicator
        var pendingItem = CreatePendingItemViewModel(folder);
        Folders.Add(pendingItem);
        StatusMessage = string.Empty;

        // Fire-and-forget scan so the user can continue interacting with the app
        _ = RunBackgroundScanAsync(folder, pendingItem);
    }

    private async Task RunBackgroundScanAsync(LibraryFolder folder, ScanFolderItemViewModel item)
    {
        // Progress<T> runs this handler on the synchronization context captured here. The first
        // report clears IsPending, and TrackCount follows Processed. Example: Processed 37 and
        // Total 150 give (int)24.67 = 24 percent and "37/150". With Total 0 the percent is 0 and
        // the text is just "37".
        var progress = new Progress<ScanProgress>(p =>
        {
            if (item.IsPending)
                item.IsPending = false;

            item.TrackCount = p.Processed;
            item.ScanProgressPercent = p.Total > 0 ? (int)(100.0 * p.Processed / p.Total) : 0;
            item.ScanStatusText = p.Total > 0 ? $"{p.Processed}/{p.Total}" : $"{p.Processed}";
            _library.UpdateExternalScanProgress(folder.FolderName, p.Processed, p.Total);
        });

        item.ScanStatusText = "Starting...";
        _library.BeginExternalScan(folder.FolderName);
        try
        {
            // The returned task is unwrapped and awaited. The final count is re-read from the
            // folder service instead of being taken from the last progress report.
            await Task.Run(() => _scanner.ScanFolderAsync(folder.FolderPath, progress));
            var finalCount = await _folderService.GetTrackCountAsync(folder.Id);
            await _dispatcher.InvokeAsync(() =>
            {
                item.UpdateAfterScan(finalCount);
                item.IsPending = false;
                item.IsScanning = false;
                item.ScanProgressPercent = 0;
                item.ScanStatusText = string.Empty;
            });
            StatusMessage = $"Scan complete: {finalCount} tracks found.";
            _library.EndExternalScan(folder.FolderName, finalCount);
            await _library.LoadTracksAsync();
        }
        catch (Exception ex)
        {
            // The card stays in Folders with the TrackCount from the last progress report, while
            // the sink is told the scan ended with 0 tracks.
            await _dispatcher.InvokeAsync(() =>
            {
                item.IsPending = false;
                item.IsScanning = false;
                item.ScanProgressPercent = 0;
                item.ScanStatusText = string.Empty;
            });
            _logger.LogError(ex, "Scan failed for folder {FolderName}", item.FolderName);
            StatusMessage = $"Scan failed ({item.FolderName}): {ex.Message}";
            _library.EndExternalScan(folder.FolderName, 0);
        }
    }

    /// <summary>
    /// Rescans by folder Id, not path. Unlike the background scan, progress leaves TrackCount alone
    /// until UpdateAfterScan. The text always has the "Processed/Total" form, so a zero total shows
    /// as "12/0". The finally block resets the card after both success and failure.
    /// </summary>
    private async Task OnScanNowAsync(ScanFolderItemViewModel item)
    {
        item.IsScanning = true;
        item.ScanProgressPercent = 0;
        item.ScanStatusText = "Starting...";
        _library.BeginExternalScan(item.FolderName);

        var progress = new Progress<ScanProgress>(p =>
        {
            item.ScanProgressPercent = p.Total > 0 ? (int)(100.0 * p.Processed / p.Total) : 0;
            item.ScanStatusText = $"{p.Processed}/{p.Total}";
            _library.UpdateExternalScanProgress(item.FolderName, p.Processed, p.Total);
        });

        try
        {
            await Task.Run(() => _scanner.RescanFolderAsync(item.Id, progress));
            var trackCount = await _folderService.GetTrackCountAsync(item.Id);
            item.UpdateAfterScan(trackCount);
            _library.EndExternalScan(item.FolderName, trackCount);
            await _library.LoadTracksAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scan failed for folder {FolderName}", item.FolderName);
            StatusMessage = $"Scan failed ({item.FolderName}): {ex.Message}";
            _library.EndExternalScan(item.FolderName, 0);
        }
        finally
        {
            item.IsScanning = false;
            item.ScanProgressPercent = 0;
            item.ScanStatusText = string.Empty;
        }
    }

    /// <summary>
    /// Each toggle change is saved at once. On failure the card keeps its new values and only
    /// StatusMessage reports the error.
    /// </summary>
    private async Task OnToggleChangedAsync(int id, bool isEnabled, bool rescanOnStartup)
    {
        try
        {
            await _folderService.UpdateFolderAsync(id, isEnabled, rescanOnStartup);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to save: {ex.Message}";
        }
    }

    /// <summary>Called by the View after the user confirms removal in the themed modal.</summary>
    public async Task ConfirmRemoveAsync(ScanFolderItemViewModel item)
    {
        try
        {
            // The folder is removed from the store first, so the card disappears only if that
            // succeeds. A failure leaves the card listed and reports the error.
            await _folderService.RemoveFolderAsync(item.Id);
            await _dispatcher.InvokeAsync(() => Folders.Remove(item));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Remove failed: {ex.Message}";
        }
    }
}
