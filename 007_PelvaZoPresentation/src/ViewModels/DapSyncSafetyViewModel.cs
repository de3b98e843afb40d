/*
 * Drives a device-sync screen. It edits saved device configurations and their playlists, binds a
 * device folder, asks the safety service for a preview, and runs the reviewed sync from that
 * preview's token while mirroring the run coordinator's state. A revision counter is the shared
 * staleness guard: any change that could alter what a preview describes increments it, and later
 * async completions (previews, last-result loads, preview progress, bind confirmations) drop their
 * results when the revision they captured no longer matches. Editing work goes through
 * PerformAsync, whose IsBusy flag makes CanEdit false so operations cannot overlap, and
 * NotifyCommands re-evaluates every command after a state change. When not local, nothing is
 * subscribed and the loads return immediately.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;
namespace PelvaZo.Presentation.ViewModels;
public partial class DapSyncSafetyViewModel : ObservableObject, IDisposable
{
    private readonly IDapSyncService _crud;
    private readonly IDapSyncSafetyService _safety;
    private readonly IDapSyncRunCoordinator _coordinator;
    private readonly IDeviceDetectionService _detection;
    private readonly IPlaylistService _playlists;
    private readonly IUiDispatcher _dispatcher;
    private readonly IConfirmationDialogService _confirmation;
    private bool _disposed;
    /// <summary>
    /// Staleness counter, incremented by InvalidatePreview and by cancelling a preview; async work
    /// captures it and compares it again before touching the UI.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Non-null only while PreviewAsync runs; it switches CancelButtonText and makes CancelAsync
    /// cancel the preview rather than a run.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    /// <summary>
    /// Shared by repeated RequestCloseAsync calls so they all await one outcome: true when the run
    /// settles or is replaced, false on a cancel failure or on disposal.
    /// </summary>
    private TaskCompletionSource<bool>? _closeWaiter;
    private Guid? _closeRun;
    /// <summary>
    /// Run whose cancellation was requested; while it matches the active run, ApplyState and
    /// UiProgress keep the "Cancelling" status instead of overwriting it with progress.
    /// </summary>
    private Guid? _cancellingRun;
    /// <summary>
    /// Latest last-result load, awaited by LoadAsync and ReloadSelectedAsync so they finish only
    /// after that result is applied.
    /// </summary>
    private Task _selectionLoad = Task.CompletedTask;
    [ObservableProperty] private SyncDevice? selectedDevice;
    [ObservableProperty] private Playlist? selectedAvailablePlaylist;
    [ObservableProperty] private string draftName = "";
    [ObservableProperty] private string draftRootPath = "";
    [ObservableProperty] private string? draftFolderTemplate;
    [ObservableProperty] private string newDeviceName = "";
    [ObservableProperty] private string newDevicePath = "";
    [ObservableProperty] private string? newDeviceFolderTemplate;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private DapSyncPreview? preview;
    /// <summary>
    /// Starts inactive with no run, device or progress until the coordinator's state is applied.
    /// </summary>
    [ObservableProperty] private DapSyncRunState runState = new(null, null, false, null);
    [ObservableProperty] private DapSyncResult? lastResult;
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private double progress;
    public bool IsLocal { get; }
    /// <summary>
    /// Editing is blocked while remote, disposed, busy or while any coordinator run is active.
    /// </summary>
    public bool CanEdit => IsLocal && !_disposed && !IsBusy && !RunState.IsActive;
    /// <summary>
    /// False when no device is selected. Bind, preview, sync and playlist commands require it to be
    /// false, so they always act on the saved configuration rather than on unsaved edits.
    /// </summary>
    public bool HasUnsavedDraft => SelectedDevice is { } d && (DraftName != d.Name || DraftRootPath != d.RootPath || DraftFolderTemplate != d.FolderTemplate);
    public bool IsSyncing => RunState.IsActive;
    public string CancelButtonText => _previewCancellation is null ? "Cancel run" : "Cancel preview";
    public ObservableCollection<SyncDevice> Devices { get; } = new();
    public ObservableCollection<DetectedDevice> DetectedDrives { get; } = new();
    public ObservableCollection<Playlist> AvailablePlaylists { get; } = new();
    public ObservableCollection<DapSyncPreviewItem> PreviewItems { get; } = new();
    /// <summary>
    /// The conflict count is recomputed from the preview items each time the summary is read.
    /// </summary>
    public string PreviewSummary => Preview is { } p
        ? $"{p.TrackCount} tracks · {p.CopyCount} copies/replacements · {p.RetainedCount} retained · {p.Items.Count(x => x.Action == DapSyncAction.Conflict)} conflicts · {FormatBytes(p.RequiredFreeBytes)} staging / {FormatBytes(p.FreeBytes)} free"
        : "Save changes, bind the folder, then review a fresh preview. Files removed from playlists are retained.";
    public IAsyncRelayCommand BindTargetCommand { get; }
    public IAsyncRelayCommand PreviewSyncCommand { get; }
    public IAsyncRelayCommand ExecuteSyncCommand { get; }
    public IAsyncRelayCommand CancelSyncCommand { get; }
    public IAsyncRelayCommand SaveDeviceCommand { get; }
    public IAsyncRelayCommand CreateDeviceCommand { get; }
    public IAsyncRelayCommand DeleteDeviceCommand { get; }
    public IAsyncRelayCommand AddPlaylistCommand { get; }
    public IAsyncRelayCommand<int> RemovePlaylistCommand { get; }
    public IAsyncRelayCommand RefreshDrivesCommand { get; }
    /// <summary>
    /// A null mode gate counts as local.
    /// </summary>
    public DapSyncSafetyViewModel(IDapSyncService crud, IDapSyncSafetyService safety, IDapSyncRunCoordinator coordinator, IDeviceDetectionService detection, IPlaylistService playlists, IUiDispatcher dispatcher, IConfirmationDialogService confirmation, IRemoteModeGate? mode = null)
    {
        _crud = crud; _safety = safety; _coordinator = coordinator; _detection = detection;
        _playlists = playlists; _dispatcher = dispatcher; _confirmation = confirmation;
        IsLocal = mode is null || !mode.IsRemote;
        // Each predicate mirrors a guard that its handler checks again, because state can change
        // between CanExecute and execution.
        BindTargetCommand = new AsyncRelayCommand(BindAsync, () => CanEdit && SelectedDevice is not null && !HasUnsavedDraft);
        PreviewSyncCommand = new AsyncRelayCommand(PreviewAsync, () => CanEdit && SelectedDevice?.TargetId is not null && !HasUnsavedDraft);
        ExecuteSyncCommand = new AsyncRelayCommand(ExecuteAsync, () => CanEdit && Preview?.CanExecute == true && !HasUnsavedDraft);
        CancelSyncCommand = new AsyncRelayCommand(CancelAsync, () => IsLocal && !_disposed && (RunState.IsActive || _previewCancellation is not null));
        SaveDeviceCommand = new AsyncRelayCommand(() => PerformAsync(SaveAsync), () => CanEdit && SelectedDevice is not null);
        CreateDeviceCommand = new AsyncRelayCommand(() => PerformAsync(CreateAsync), () => CanEdit && !string.IsNullOrWhiteSpace(NewDeviceName) && !string.IsNullOrWhiteSpace(NewDevicePath));
        DeleteDeviceCommand = new AsyncRelayCommand(() => PerformAsync(DeleteAsync), () => CanEdit && SelectedDevice is not null);
        AddPlaylistCommand = new AsyncRelayCommand(() => PerformAsync(AddPlaylistAsync), () => CanEdit && SelectedDevice is not null && SelectedAvailablePlaylist is not null && !HasUnsavedDraft);
        // The command parameter is the playlist id to remove from the selected device.
        RemovePlaylistCommand = new AsyncRelayCommand<int>(id => PerformAsync(() => RemovePlaylistAsync(id)), _ => CanEdit && SelectedDevice is not null && !HasUnsavedDraft);
        RefreshDrivesCommand = new AsyncRelayCommand(RefreshDrivesAsync, () => CanEdit);
        if (IsLocal)
        {
            // Subscribed only when local and removed in Dispose. Applying the current state at
            // once shows a run already in progress when the screen opens.
            _coordinator.StateChanged += OnRunState;
            _detection.DeviceChanged += OnDeviceChanged;
            ApplyState(coordinator.State);
        }
        else StatusText = "DAP sync is available for the local library only.";
    }
    /// <summary>
    /// Resetting the drafts raises DraftChanged, which increments the revision several times. The
    /// load therefore captures _revision after those resets, so they do not make it stale.
    /// </summary>
    partial void OnSelectedDeviceChanged(SyncDevice? value)
    {
        InvalidatePreview();
        LastResult = null;
        DraftName = value?.Name ?? "";
        DraftRootPath = value?.RootPath ?? "";
        DraftFolderTemplate = value?.FolderTemplate;
        StatusText = value?.TargetId is null ? "Unbound: confirm the saved device folder before preview." : "Create a fresh preview before syncing.";
        _selectionLoad = LoadLastResultAsync(value?.Id, _revision);
        // During an active run, this restores the run's progress text over the status set above.
        if (_coordinator.State.IsActive) ApplyState(_coordinator.State);
        NotifyCommands();
    }
    partial void OnSelectedAvailablePlaylistChanged(Playlist? value) => NotifyCommands();
    partial void OnDraftNameChanged(string value) => DraftChanged();
    partial void OnDraftRootPathChanged(string value) => DraftChanged();
    partial void OnDraftFolderTemplateChanged(string? value) => DraftChanged();
    partial void OnNewDeviceNameChanged(string value) => NotifyCommands();
    partial void OnNewDevicePathChanged(string value) => NotifyCommands();
    partial void OnIsBusyChanged(bool value) => NotifyCommands();
    partial void OnPreviewChanged(DapSyncPreview? value) { OnPropertyChanged(nameof(PreviewSummary)); NotifyCommands(); }
    private void DraftChanged() { InvalidatePreview(); OnPropertyChanged(nameof(HasUnsavedDraft)); NotifyCommands(); }
    /// <summary>
    /// Cancels any running preview. The new revision makes its late result, and any pending
    /// last-result load or bind confirmation, be discarded.
    /// </summary>
    public void InvalidatePreview()
    {
        _revision++;
        _previewCancellation?.Cancel();
        Preview = null;
        PreviewItems.Clear();
        OnPropertyChanged(nameof(PreviewSummary));
        NotifyCommands();
    }
    /// <summary>
    /// Keeps the previously selected device by id, falls back to the first device, and is null when
    /// the list is empty.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!IsLocal || _disposed) return;
        IsBusy = true;
        try
        {
            var id = SelectedDevice?.Id;
            var devices = await _crud.GetDevicesAsync();
            var playlists = await _playlists.GetAllPlaylistsAsync();
            Devices.Clear(); foreach (var d in devices) Devices.Add(d);
            AvailablePlaylists.Clear(); foreach (var p in playlists) AvailablePlaylists.Add(p);
            SelectedDevice = Devices.FirstOrDefault(x => x.Id == id) ?? Devices.FirstOrDefault();
            await _selectionLoad;
            await RefreshDrivesAsync();
        }
        catch (Exception ex) { StatusText = "Load failed: " + ex.Message; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Skipped during an active run, because the coordinator state owns the status then. A result
    /// is applied only if the revision and selected id are unchanged after the await.
    /// </summary>
    async Task LoadLastResultAsync(int? id, long revision)
    {
        if (!id.HasValue || !IsLocal || _disposed || _coordinator.State.IsActive) return;
        try
        {
            var result = await _safety.GetLastRunAsync(id.Value);
            if (!_disposed && _revision == revision && SelectedDevice?.Id == id && result is not null) ApplyResult(result);
        }
        catch (Exception ex)
        {
            if (!_disposed && _revision == revision) StatusText = "Could not read previous sync: " + ex.Message;
        }
    }
    /// <summary>
    /// Cancellation gets its own message because any cancelled operation leaves no valid preview.
    /// </summary>
    private async Task PerformAsync(Func<Task> action)
    {
        if (!CanEdit) return;
        IsBusy = true;
        try { await action(); }
        catch (OperationCanceledException) { StatusText = "Operation cancelled; create a fresh preview."; }
        catch (Exception ex) { StatusText = ex.Message; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Id, root and revision are captured before the dialog. If any of them changes while it is
    /// awaited, the bind is abandoned rather than applied to a different folder.
    /// </summary>
    private Task BindAsync() => PerformAsync(async () =>
    {
        if (SelectedDevice is not { } target || HasUnsavedDraft) return;
        var id = target.Id; var root = target.RootPath; var revision = _revision;
        if (!await _confirmation.ConfirmAsync("Initialize/bind this exact saved device folder?\n\n" + root + "\n\nCore Musica will create a target identity marker and lease file. Existing music files will be preserved.", "Bind device folder")) return;
        if (_revision != revision || SelectedDevice?.Id != id || HasUnsavedDraft)
        {
            StatusText = "Device changed; save and confirm its folder again.";
            return;
        }
        await _safety.BindTargetAsync(id, root);
        InvalidatePreview();
        await ReloadSelectedAsync(id);
        StatusText = "Device folder bound. Create a fresh preview.";
    });
    /// <summary>
    /// Manages IsBusy itself instead of using PerformAsync so it can own a cancellation source.
    /// Invalidating first and then capturing _revision makes this preview the current revision.
    /// </summary>
    private async Task PreviewAsync()
    {
        if (!CanEdit || SelectedDevice?.TargetId is null || HasUnsavedDraft) return;
        var id = SelectedDevice.Id; InvalidatePreview(); var revision = _revision;
        // Disposed at method exit. The finally block clears the field only if it still holds this
        // source, so a newer preview's source is kept.
        using var cancellation = new CancellationTokenSource();
        try
        {
            _previewCancellation = cancellation; Progress = 0; IsBusy = true;
            StatusText = "Verifying source and device files…";
            var preview = await _safety.PreviewReviewedSyncAsync(id, new UiProgress(this, true, revision), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // A result arriving after disposal, invalidation, a device switch or a draft edit is
            // dropped silently.
            if (_disposed || _revision != revision || SelectedDevice?.Id != id || HasUnsavedDraft) return;
            Preview = preview; foreach (var item in preview.Items) PreviewItems.Add(item);
            StatusText = preview.CanExecute ? "Review the actions, then Sync. Unselected files are retained." : "Resolve conflicts or space limits, then create a fresh preview.";
        }
        catch (OperationCanceledException) { StatusText = "Preview invalidated; save changes and preview again."; }
        catch (Exception ex) { StatusText = "Preview failed: " + ex.Message; }
        finally { if (ReferenceEquals(_previewCancellation, cancellation)) _previewCancellation = null; IsBusy = false; }
    }
    /// <summary>
    /// Execution uses the captured preview's token. Invalidating first clears the preview, so
    /// ExecuteSyncCommand turns off and the same preview cannot be started twice.
    /// </summary>
    private Task ExecuteAsync() => PerformAsync(async () =>
    {
        if (Preview is not { } captured || !captured.CanExecute || HasUnsavedDraft) return;
        InvalidatePreview(); Progress = 0; StatusText = "Starting reviewed sync…";
        var result = await _safety.ExecuteReviewedSyncAsync(captured.Token, new UiProgress(this));
        // The reload comes before ApplyResult, and ApplyResult does nothing if another run has
        // become active meanwhile.
        await ReloadSelectedAsync(captured.DeviceId);
        ApplyResult(result);
    });
    /// <summary>
    /// A preview cancel only increments the revision and signals the token without awaiting.
    /// PreviewAsync's OperationCanceledException handler sets the final status.
    /// </summary>
    private async Task CancelAsync()
    {
        if (_previewCancellation is { } preview)
        {
            _revision++;
            preview.Cancel();
            StatusText = "Cancelling preview…";
            return;
        }
        var runId = RunState.RunId;
        if (runId is null || !RunState.IsActive) return;
        // Marking the run first keeps progress updates from replacing the cancelling message while
        // the coordinator reaches its checkpoint.
        _cancellingRun = runId;
        StatusText = "Cancelling; waiting for the current publication checkpoint…";
        try { await _coordinator.CancelAsync(runId.Value); }
        catch (Exception ex)
        {
            _cancellingRun = null;
            StatusText = "Cancellation failed: " + ex.Message;
        }
    }
    /// <summary>
    /// Returns true at once when there is nothing to wait for. Otherwise it cancels the active run
    /// and completes only after the run settles, a different run becomes current, cancellation
    /// fails or the view model is disposed.
    /// </summary>
    public async Task<bool> RequestCloseAsync()
    {
        if (_disposed || !IsLocal || !_coordinator.State.IsActive) return true;
        if (_closeWaiter is not null) return await _closeWaiter.Task;
        _closeRun = _coordinator.State.RunId; _cancellingRun = _closeRun;
        // Asynchronous continuations keep TrySetResult, called from ApplyState, from running the
        // waiting close logic inline inside the state update.
        _closeWaiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
        StatusText = "Cancelling; this window will close when the run settles.";
        try
        {
            if (_closeRun is { } run) await _coordinator.CancelAsync(run);
            var state = _coordinator.State;
            // Covers a run that already settled while CancelAsync was awaited. Otherwise a later
            // ApplyState completes the waiter.
            if (!state.IsActive || state.RunId != _closeRun) _closeWaiter.TrySetResult(true);
        }
        catch (Exception ex)
        {
            _cancellingRun = null;
            StatusText = "Could not cancel: " + ex.Message;
            _closeWaiter.TrySetResult(false);
        }
        return await _closeWaiter.Task;
    }
    private async Task SaveAsync()
    {
        if (SelectedDevice is not { } device) return;
        // The update is built from the drafts and keeps the selected device's Id.
        var updated = new SyncDevice { Id = device.Id, Name = DraftName, RootPath = DraftRootPath, FolderTemplate = DraftFolderTemplate };
        await _crud.UpdateDeviceAsync(updated); InvalidatePreview(); await ReloadSelectedAsync(device.Id);
        StatusText = "Device saved; create a fresh preview.";
    }
    private async Task CreateAsync()
    {
        // Name and path are trimmed while the template is passed unchanged. Selecting the created
        // device loads its drafts through OnSelectedDeviceChanged.
        var created = await _crud.CreateDeviceAsync(NewDeviceName.Trim(), NewDevicePath.Trim(), NewDeviceFolderTemplate);
        Devices.Add(created); SelectedDevice = created; NewDeviceName = ""; NewDevicePath = ""; NewDeviceFolderTemplate = null;
    }
    private async Task DeleteAsync()
    {
        if (SelectedDevice is not { } device) return;
        if (!await _confirmation.ConfirmAsync("Remove device configuration “" + device.Name + "”? Device files and recovery evidence are retained.", "Remove device")) return;
        // Removal happens only after confirmation and the service call succeed. Clearing the
        // selection resets the drafts to empty strings.
        await _crud.DeleteDeviceAsync(device.Id); Devices.Remove(device); SelectedDevice = null; InvalidatePreview();
    }
    private async Task AddPlaylistAsync()
    {
        if (SelectedDevice is not { } device || SelectedAvailablePlaylist is not { } playlist) return;
        await _crud.AddPlaylistToDeviceAsync(device.Id, playlist.Id); InvalidatePreview(); await ReloadSelectedAsync(device.Id);
    }
    private async Task RemovePlaylistAsync(int playlistId)
    {
        if (SelectedDevice is not { } device) return;
        await _crud.RemovePlaylistFromDeviceAsync(device.Id, playlistId); InvalidatePreview(); await ReloadSelectedAsync(device.Id);
    }
    /// <summary>
    /// Setting null first forces OnSelectedDeviceChanged to run even if the reloaded device
    /// compares equal to the old one. If the id no longer exists, the selection stays null.
    /// </summary>
    private async Task ReloadSelectedAsync(int id)
    {
        var devices = await _crud.GetDevicesAsync(); Devices.Clear(); foreach (var d in devices) Devices.Add(d);
        SelectedDevice = null; SelectedDevice = Devices.FirstOrDefault(x => x.Id == id);
        await _selectionLoad;
    }
    private async Task RefreshDrivesAsync()
    {
        if (!IsLocal || _disposed) return;
        try { var drives = await _detection.GetRemovableDrivesAsync(); DetectedDrives.Clear(); foreach (var d in drives) DetectedDrives.Add(d); }
        catch (Exception ex) { StatusText = "Drive detection failed: " + ex.Message; }
    }
    /// <summary>
    /// Marshals onto the UI thread and reads the coordinator's current state instead of the event
    /// argument, so a late event still applies the latest state. Only the two listed exception
    /// types are caught.
    /// </summary>
    private async void OnRunState(object? sender, DapSyncRunState state)
    {
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (_disposed) return;
                var current = _coordinator.State; ApplyState(current);
                // When the selected device's run ends, its recorded result is reloaded to show the
                // final outcome.
                if (!current.IsActive && SelectedDevice is { } selected && selected.Id == current.DeviceId)
                    _selectionLoad = LoadLastResultAsync(selected.Id, _revision);
            });
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
    }
    private async void OnDeviceChanged(object? sender, DeviceChangedEventArgs args)
    {
        // Drive changes only trigger a refresh, which is fire-and-forget and reports its own
        // failures in StatusText.
        try { await _dispatcher.InvokeAsync(() => { if (!_disposed) _ = RefreshDrivesAsync(); }); }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
    }
    private void ApplyState(DapSyncRunState state)
    {
        RunState = state; OnPropertyChanged(nameof(IsSyncing));
        // The cancellation marker is dropped as soon as the reported run differs from it,
        // including when no run is active.
        if (_cancellingRun != state.RunId) _cancellingRun = null;
        if (state.IsActive)
        {
            // An active run makes any preview obsolete.
            InvalidatePreview();
            if (_cancellingRun != state.RunId)
            {
                if (state.Progress is { } progress) ApplyProgress(progress);
                else { Progress = 0; StatusText = "Verifying reviewed sync inputs…"; }
            }
        }
        // Settles a pending close when the run is no longer active or a different run has replaced
        // it.
        if (_closeWaiter is not null && (!state.IsActive || state.RunId != _closeRun)) _closeWaiter.TrySetResult(true);
        NotifyCommands();
    }
    /// <summary>
    /// Byte progress takes priority over file progress. For example, 50 MiB of 200 MiB gives 25,
    /// and with no byte total 3 of 12 files also gives 25. With neither total, progress is 0.
    /// </summary>
    private void ApplyProgress(DapSyncProgress update)
    {
        Progress = update.TotalBytes > 0 ? Math.Clamp(100.0 * update.ProcessedBytes / update.TotalBytes, 0, 100)
            : update.TotalFiles > 0 ? 100.0 * update.CompletedFiles / update.TotalFiles : 0;
        var fileText = update.TotalFiles > 0 ? $"{update.CompletedFiles}/{update.TotalFiles} files checkpointed · " : "";
        var byteText = update.TotalBytes > 0 ? FormatBytes(update.ProcessedBytes) + "/" + FormatBytes(update.TotalBytes) + " for current file · " : "";
        StatusText = $"{update.Phase}: {fileText}{byteText}{update.CurrentPath}";
    }
    /// <summary>
    /// Ignored while a run is active, so a stale result cannot replace live progress. For any
    /// outcome other than Completed, each problem reason is appended.
    /// </summary>
    private void ApplyResult(DapSyncResult result)
    {
        if (_coordinator.State.IsActive) return;
        LastResult = result;
        StatusText = $"{result.Outcome}: {result.CompletedFiles}/{result.TotalFiles} files checkpointed.";
        if (result.Outcome == DapSyncOutcome.Completed) Progress = 100;
        else StatusText += " " + string.Join(" ", result.Problems.Select(x => x.Reason)) + " Create a fresh preview to review recovery and retry.";
    }
    /// <summary>
    /// Raises change notifications for the derived properties and asks every command to re-query
    /// CanExecute.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(HasUnsavedDraft)); OnPropertyChanged(nameof(CancelButtonText));
        BindTargetCommand?.NotifyCanExecuteChanged(); PreviewSyncCommand?.NotifyCanExecuteChanged(); ExecuteSyncCommand?.NotifyCanExecuteChanged();
        CancelSyncCommand?.NotifyCanExecuteChanged(); SaveDeviceCommand?.NotifyCanExecuteChanged(); CreateDeviceCommand?.NotifyCanExecuteChanged();
        DeleteDeviceCommand?.NotifyCanExecuteChanged(); AddPlaylistCommand?.NotifyCanExecuteChanged(); RemovePlaylistCommand?.NotifyCanExecuteChanged();
        RefreshDrivesCommand?.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Preview reports are accepted only with an empty run id, an unchanged revision and an
    /// uncancelled preview. Run reports are accepted only for the coordinator's active run when it
    /// is not being cancelled. Report does not await the dispatcher call.
    /// </summary>
    private sealed class UiProgress : IProgress<DapSyncProgress>
    {
        private readonly DapSyncSafetyViewModel owner; private readonly bool preview; private readonly long revision;
        public UiProgress(DapSyncSafetyViewModel owner, bool preview = false, long revision = 0)
        { this.owner = owner; this.preview = preview; this.revision = revision; }
        public void Report(DapSyncProgress value) => owner._dispatcher.InvokeAsync(() =>
        {
            if (!owner._disposed && (preview
                ? value.RunId == Guid.Empty && owner._revision == revision && owner._previewCancellation?.IsCancellationRequested == false
                : value.RunId != owner._cancellingRun && owner._coordinator.State is { IsActive: true } current && current.RunId == value.RunId)) owner.ApplyProgress(value);
        });
    }
    /// <summary>
    /// Uses binary units with one decimal in the current culture. For example, 1536 gives "1.5
    /// KiB", and 1023 gives "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes >= 1024L * 1024 * 1024 ? (bytes / (1024.0 * 1024 * 1024)).ToString("F1") + " GiB" : bytes >= 1024L * 1024 ? (bytes / (1024.0 * 1024)).ToString("F1") + " MiB" : bytes >= 1024 ? (bytes / 1024.0).ToString("F1") + " KiB" : bytes + " B";
    /// <summary>
    /// Idempotent. It cancels a running preview, unsubscribes both events and releases any pending
    /// close request with false.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return; _disposed = true; _previewCancellation?.Cancel();
        _coordinator.StateChanged -= OnRunState; _detection.DeviceChanged -= OnDeviceChanged;
        _closeWaiter?.TrySetResult(false);
        NotifyCommands();
    }
}
