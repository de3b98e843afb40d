/*
 * Previews, executes, undoes and recovers the moving of a set of track files into a base folder
 * according to a naming template, and lists past organization sessions. Edits to the template,
 * base folder, conflict mode or artist names bump a generation counter and clear the previews, so
 * a preview that is still being fetched is dropped instead of shown. Execute, undo, recover and
 * discard share IsExecuting as one busy flag, whose change handler refreshes every command's
 * enabled state. The history is reloaded after each of those operations, keeping the selected
 * session by Id.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;

namespace PelvaZo.Presentation.ViewModels;

public partial class FileOrganizationViewModel : ObservableObject
{
    private readonly IFileOrganizationService _organizationService;
    private readonly IFileOrganizationTemplateEngine _templateEngine;
    private readonly ILogger<FileOrganizationViewModel> _logger;
    private readonly IFileDialogService _fileDialogService;
    private readonly IUiDispatcher _dispatcher;
    private readonly IConfirmationDialogService? _confirmation;
    /// <summary>
    /// Token source of the running execute, undo or recover; Cancel triggers it, and each of those
    /// operations disposes and nulls it in its finally block. Discard does not create one.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// PreviewAsync captures this before awaiting and drops its results if it has moved. Example:
    /// it captures 3, the template is edited during the await so the counter becomes 4, and the
    /// results are discarded with an "Inputs changed" status.
    /// </summary>
    private int _previewGeneration;

    [ObservableProperty] private FileOrganizationSession? _selectedSession;
    [ObservableProperty] private string _template;
    [ObservableProperty] private string _baseFolderPath;
    [ObservableProperty] private string _conflictMode;
    [ObservableProperty] private bool _isExecuting;
    [ObservableProperty] private bool _isPreviewing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private string? _templateError;
    [ObservableProperty] private FileOrganizationPreset? _selectedPreset;

    /// <summary>
    /// Set by the host; a true result means names were changed. While it is null the command only
    /// reports that review is unavailable.
    /// </summary>
    public Func<Task<bool>>? ReviewArtistNamesRequested { get; set; }

    private bool CanReviewArtistNames() => !IsExecuting && !IsPreviewing;

    [RelayCommand(CanExecute = nameof(CanReviewArtistNames))]
    private async Task ReviewArtistNamesAsync()
    {
        if (ReviewArtistNamesRequested is null)
        {
            StatusText = "Artist review is unavailable.";
            return;
        }
        if (await ReviewArtistNamesRequested())
        {
            // Changed names can make any shown or in-flight preview stale, so both are invalidated
            // the same way an input edit does.
            _previewGeneration++;
            Previews.Clear();
            ExecuteCommand.NotifyCanExecuteChanged();
            StatusText = "Artist names changed. Generate a fresh file-move preview.";
        }
    }

    public FileOrganizationViewModel(
        IFileOrganizationService organizationService,
        IFileOrganizationTemplateEngine templateEngine,
        ILogger<FileOrganizationViewModel> logger,
        IFileDialogService fileDialogService,
        IUiDispatcher dispatcher,
        IConfirmationDialogService? confirmation = null)
    {
        _organizationService = organizationService;
        _templateEngine = templateEngine;
        _logger = logger;
        _fileDialogService = fileDialogService;
        _dispatcher = dispatcher;
        _confirmation = confirmation;
        _template = string.Empty;
        _baseFolderPath = string.Empty;
        // Property initializers run before the constructor body, so ConflictModes is already
        // filled here; an empty list would make this index throw.
        _conflictMode = ConflictModes[0];
        _statusText = string.Empty;
        // These predicates are re-queried only when NotifyCanExecuteChanged is called, which is
        // why the change handlers below call it.
        PreviewCommand = new AsyncRelayCommand(PreviewAsync, CanPreview);
        ExecuteCommand = new AsyncRelayCommand(ExecuteAsync, CanExecute);
        LoadHistoryCommand = new AsyncRelayCommand(LoadHistoryAsync);
    }

    public ObservableCollection<FileOrganizationPreview> Previews { get; } = new();
    public ObservableCollection<FileOrganizationPreset> Presets { get; } = new();
    public ObservableCollection<FileOrganizationSession> History { get; } = new();

    /// <summary>
    /// Asks the engine on every read; the text form joins the tokens with ", ".
    /// </summary>
    public IReadOnlyList<string> SupportedTokens => _templateEngine.GetSupportedTokens();
    public string SupportedTokensText => string.Join(", ", SupportedTokens);

    public List<string> ConflictModes { get; } = FileOrganizationHandling.SupportedConflictModes;

    /// <summary>
    /// The tracks passed to both preview and execute.
    /// </summary>
    public List<int> TrackIds { get; set; } = new();

    public IAsyncRelayCommand PreviewCommand { get; }
    public IAsyncRelayCommand ExecuteCommand { get; }
    public IAsyncRelayCommand LoadHistoryCommand { get; }

    public async Task LoadAsync()
    {
        var presets = _templateEngine.GetPresets();
        // Cleared first so repeated LoadAsync calls don't duplicate the presets.
        Presets.Clear();
        foreach (var p in presets)
        {
            Presets.Add(p);
        }
        await LoadHistoryAsync();
    }

    [RelayCommand]
    private void ApplyPreset(FileOrganizationPreset preset)
    {
        if (preset is not null)
        {
            SelectedPreset = preset;
            // Reapplying the same preset raises no selection change, so its template is restored here.
            Template = preset.Template;
        }
    }

    [RelayCommand]
    private async Task BrowseBaseFolderAsync()
    {
        var path = await _fileDialogService.PickFolderAsync("Select Base Folder for Organized Files");
        if (!string.IsNullOrWhiteSpace(path))
        {
            BaseFolderPath = path;
        }
    }

    partial void OnTemplateChanged(string value)
    {
        _previewGeneration++;
        Previews.Clear();
        // A null error means the template is valid, which both CanPreview and CanExecute require.
        _templateEngine.ValidateTemplate(value, out var error);
        TemplateError = error;
        PreviewCommand.NotifyCanExecuteChanged();
        ExecuteCommand.NotifyCanExecuteChanged();
    }

    partial void OnBaseFolderPathChanged(string value)
    {
        _previewGeneration++;
        Previews.Clear();
        PreviewCommand.NotifyCanExecuteChanged();
        ExecuteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The conflict mode is passed only to execution, not to preview, so only Execute's state needs
    /// refreshing.
    /// </summary>
    partial void OnConflictModeChanged(string value)
    {
        _previewGeneration++;
        Previews.Clear();
        ExecuteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// IsExecuting is the shared busy flag, so every command whose predicate reads it is refreshed.
    /// </summary>
    partial void OnIsExecutingChanged(bool value)
    {
        ReviewArtistNamesCommand.NotifyCanExecuteChanged();
        PreviewCommand.NotifyCanExecuteChanged();
        ExecuteCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        RecoverCommand.NotifyCanExecuteChanged();
        DiscardRecoveryCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedPresetChanged(FileOrganizationPreset? value)
    {
        if (value is not null)
        {
            // Setting Template runs OnTemplateChanged, which clears previews and revalidates.
            Template = value.Template;
        }
    }

    private bool CanPreview() => !IsPreviewing && !IsExecuting &&
                                 !string.IsNullOrWhiteSpace(Template) &&
                                 !string.IsNullOrWhiteSpace(BaseFolderPath) &&
                                 TemplateError == null;

    /// <summary>
    /// Unlike CanPreview, this also needs at least one preview, so Execute stays disabled until a
    /// preview succeeds.
    /// </summary>
    private bool CanExecute() => !IsExecuting && !IsPreviewing && Previews.Count > 0 &&
                                 !string.IsNullOrWhiteSpace(Template) &&
                                 !string.IsNullOrWhiteSpace(BaseFolderPath) &&
                                 TemplateError == null;

    private async Task PreviewAsync()
    {
        var generation = _previewGeneration;
        IsPreviewing = true;
        StatusText = "Generating preview…";
        Previews.Clear();
        try
        {
            var results = await _organizationService.PreviewOrganizationAsync(
                TrackIds, Template, BaseFolderPath);
            // The generation check and the adds run in the same dispatched action on the UI
            // thread, so a stale result is never partly added.
            await _dispatcher.InvokeAsync(() =>
            {
                if (generation != _previewGeneration)
                {
                    return;
                }
                foreach (var p in results)
                {
                    Previews.Add(p);
                }
            });
            StatusText = generation == _previewGeneration
                ? $"Preview: {Previews.Count} file(s) to organize."
                : "Inputs changed; generate a new preview.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Preview failed");
            StatusText = "Preview failed: " + ex.Message;
        }
        finally
        {
            // IsPreviewing has no change handler, so Execute's state is refreshed here by hand.
            IsPreviewing = false;
            ExecuteCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task ExecuteAsync()
    {
        IsExecuting = true;
        Progress = 0;
        StatusText = "Organizing files…";
        _operation = new CancellationTokenSource();

        var progress = new Progress<FileOrganizationProgress>(p =>
        {
            // Reports posted after the operation has finished are ignored so they don't overwrite
            // the final status.
            if (!IsExecuting) return;
            // Example: Current 3 of Total 12 gives 25.0; a Total of 0 gives 0 instead of dividing
            // by zero.
            Progress = p.Total > 0 ? 100.0 * p.Current / p.Total : 0;
            StatusText = $"Moving {p.Current}/{p.Total}: {System.IO.Path.GetFileName(p.CurrentFile)}";
        });

        try
        {
            // ToArray snapshots the shown previews, so later changes to the collection don't alter
            // what is passed.
            var expectedPreviews = Previews.ToArray();
            var result = await _organizationService.ExecuteOrganizationAsync(
                TrackIds, Template, BaseFolderPath, ConflictMode, progress, _operation.Token, expectedPreviews);
            StatusText = result.Summary;
            // Clearing the previews disables Execute until a new preview is generated.
            Previews.Clear();
            Progress = 100;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Execution failed");
            StatusText = "Error: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the history shows whatever part of the move
            // was recorded.
            await LoadHistoryAsync();
            _operation?.Dispose();
            _operation = null;
            IsExecuting = false;
            ExecuteCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangeHistory))]
    private async Task UndoAsync(int sessionId)
    {
        IsExecuting = true;
        StatusText = "Undoing organization…";
        _operation = new CancellationTokenSource();
        Progress = 0;

        // Progress<T> posts reports asynchronously; those that arrive once the undo returned are
        // ignored so they don't overwrite its final status.
        var finished = false;
        var progress = new Progress<FileOrganizationProgress>(p =>
        {
            if (finished) return;
            Progress = p.Total > 0 ? 100.0 * p.Current / p.Total : 0;
            StatusText = $"Reverting {p.Current}/{p.Total}: {System.IO.Path.GetFileName(p.CurrentFile)}";
        });

        try
        {
            // Cancel can stop this through the same token source as execution.
            var success = await _organizationService.UndoOrganizationAsync(sessionId, progress, _operation.Token);
            finished = true;
            StatusText = success ? "Undo complete."
                : "Undo failed — some files could not be reverted.";
            Progress = 100;
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            finished = true;
            _logger.LogError(ex, "Undo failed for session {SessionId}", sessionId);
            StatusText = "Undo error: " + ex.Message;
        }
        finally
        {
            await LoadHistoryAsync();
            _operation?.Dispose();
            _operation = null;
            IsExecuting = false;
        }
    }

    /// <summary>
    /// Session ids must be positive; a busy view model disables every history action.
    /// </summary>
    private bool CanChangeHistory(int sessionId) => !IsExecuting && !IsPreviewing && sessionId > 0;
    private bool CanCancel() => IsExecuting;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Null-conditional because no cancellable operation may be running.
        _operation?.Cancel();
    }

    [RelayCommand(CanExecute = nameof(CanChangeHistory))]
    private async Task RecoverAsync(int sessionId)
    {
        IsExecuting = true;
        _operation = new CancellationTokenSource();
        try
        {
            var session = await _organizationService.RecoverSessionAsync(sessionId, _operation.Token);
            // A null session from the service is reported instead of treated as an error.
            StatusText = session?.Summary ?? "Session not found.";
            Previews.Clear();
        }
        catch (Exception ex)
        {
            StatusText = "Recovery failed: " + ex.Message;
        }
        finally
        {
            await LoadHistoryAsync();
            _operation.Dispose();
            _operation = null;
            IsExecuting = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangeHistory))]
    private async Task DiscardRecoveryAsync(int sessionId)
    {
        // Discarding deletes backups, so it is refused outright when no confirmation service was
        // supplied.
        if (_confirmation is null)
        {
            StatusText = "Recovery-data confirmation is unavailable.";
            return;
        }

        IsExecuting = true;
        try
        {
            var session = await _organizationService.GetSessionDetailsAsync(sessionId);
            // An unknown session returns silently; the finally block still reloads history and
            // clears the busy flag.
            if (session is null) return;
            // Counts only log entries that kept a backup, for the confirmation message.
            var backups = session.Logs.Count(x => x.BackupPath is not null);
            if (!await _confirmation.ConfirmAsync($"Discard recovery data for session {sessionId}? This deletes {backups} backup(s), {session.RetainedBackupBytes:N0} bytes, and disables undo. This cannot be undone.", "Discard organization recovery data"))
            {
                // Declining leaves the recovery data untouched.
                return;
            }
            await _organizationService.DiscardRecoveryDataAsync(sessionId);
            StatusText = "Recovery data discarded; undo disabled for this session.";
        }
        catch (Exception ex)
        {
            StatusText = "Discard failed: " + ex.Message;
        }
        finally
        {
            await LoadHistoryAsync();
            IsExecuting = false;
        }
    }

    private async Task LoadHistoryAsync()
    {
        try
        {
            var sessions = await _organizationService.GetOrganizationHistoryAsync();
            await _dispatcher.InvokeAsync(() =>
            {
                // The selected Id is read before clearing, because clearing drops the item the
                // selection points to.
                var selectedId = SelectedSession?.Id;
                History.Clear();
                foreach (var s in sessions)
                {
                    History.Add(s);
                }
                // Reselects by Id among the new session objects. Example: if session 7 was
                // selected and is still listed, its fresh copy is selected; if it is gone, the
                // selection becomes null.
                SelectedSession = History.FirstOrDefault(x => x.Id == selectedId);
            });
        }
        catch (Exception ex)
        {
            // Failures are only logged; History keeps its previous contents and no status is
            // shown.
            _logger.LogError(ex, "Failed to load history");
        }
    }
}
