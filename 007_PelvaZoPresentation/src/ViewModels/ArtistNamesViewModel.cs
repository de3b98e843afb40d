/*
 * Drives an artist-name correction dialog in which every service call runs through RunAsync, so
 * only one operation runs at a time and each can be cancelled. The flow is: pick a group, which
 * seeds its variants and a standard name; preview, which stores a token; then apply that token.
 * Editing the name or the group drops the token, so only an unchanged preview can be applied.
 * After an apply, undo or retry, the groups and history are reloaded and the result is summarized
 * in Status and Issues.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// The artist-name review: groups of spellings that likely name one artist, a chosen standard
/// name, a preview of the tracks it rewrites, applying that preview, and the history of applied
/// corrections with undo and file-write retries, plus the saved name mappings.
/// </summary>
public sealed partial class ArtistNamesViewModel : ObservableObject, IDisposable
{
    private readonly IArtistCorrectionService _service;
    private readonly string? _focusArtist;
    /// <summary>
    /// The token source of the running operation; it is null between operations, so Cancel and
    /// Dispose then do nothing.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Set only by a successful preview and cleared by any group or name change, or by an apply.
    /// </summary>
    private Guid? _previewToken;

    [ObservableProperty] private ArtistNameSuggestion? _selectedGroup;
    [ObservableProperty] private string _canonicalName = string.Empty;
    [ObservableProperty] private string _evidence = string.Empty;
    [ObservableProperty] private ArtistNameCandidate? _selectedCandidate;
    [ObservableProperty] private ArtistCorrectionSession? _selectedSession;
    [ObservableProperty] private ArtistCorrectionChange? _selectedFile;
    [ObservableProperty] private ArtistCorrectionMapping? _selectedMapping;
    [ObservableProperty] private bool _writeFileTags;
    [ObservableProperty] private bool _restoreFileTags;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _isBusy;

    /// <param name="focusArtist">An artist whose spellings are listed first; null lists every group.</param>
    public ArtistNamesViewModel(IArtistCorrectionService service, string? focusArtist = null)
    {
        _service = service;
        _focusArtist = focusArtist;
    }

    /// <summary>
    /// Set even when the load failed or was cancelled, because RunAsync catches those cases and
    /// reports them only in Status.
    /// </summary>
    public bool IsLoaded { get; private set; }
    public ObservableCollection<ArtistNameSuggestion> Groups { get; } = [];
    public ObservableCollection<ArtistNameVariantRow> Variants { get; } = [];
    public ObservableCollection<ArtistNameCandidate> Candidates { get; } = [];
    public ObservableCollection<ArtistCorrectionTrackPreview> Tracks { get; } = [];
    public ObservableCollection<ArtistCorrectionSession> History { get; } = [];
    public ObservableCollection<ArtistCorrectionChange> Files { get; } = [];
    public ObservableCollection<ArtistCorrectionMapping> Mappings { get; } = [];
    public ObservableCollection<string> Issues { get; } = [];

    public async Task LoadAsync()
    {
        await RunAsync(async ct =>
        {
            await ReloadGroupsAsync(ct);
            await ReloadHistoryAsync(ct);
        });
        IsLoaded = true;
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(ReloadGroupsAsync);

    /// <summary>
    /// A new group clears every list derived from the old one and drops the preview. Setting
    /// CanonicalName also triggers OnCanonicalNameChanged. All variants start out included.
    /// </summary>
    partial void OnSelectedGroupChanged(ArtistNameSuggestion? value)
    {
        Variants.Clear();
        Candidates.Clear();
        Tracks.Clear();
        _previewToken = null;
        if (value is null)
            return;
        CanonicalName = value.RecommendedName;
        Evidence = value.Evidence;
        foreach (var variant in value.Variants)
            Variants.Add(new ArtistNameVariantRow(variant) { IsIncluded = true });
    }

    /// <summary>
    /// Copying the candidate's name goes through CanonicalName, so picking a candidate also
    /// invalidates any preview.
    /// </summary>
    partial void OnSelectedCandidateChanged(ArtistNameCandidate? value)
    {
        if (value is not null)
            CanonicalName = value.Name;
    }

    /// <summary>
    /// Any edit of the standard name, including an edit made through a group or a candidate, forces
    /// a new preview before Apply will run.
    /// </summary>
    partial void OnCanonicalNameChanged(string value) => _previewToken = null;

    /// <summary>
    /// Only changes that asked for a file write are listed; a null session leaves the list empty.
    /// </summary>
    partial void OnSelectedSessionChanged(ArtistCorrectionSession? value)
    {
        Files.Clear();
        foreach (var change in value?.Changes.Where(c => c.FileWriteRequested) ?? [])
            Files.Add(change);
    }

    [RelayCommand]
    private Task LookupAsync() => RunAsync(async ct =>
    {
        Candidates.Clear();
        foreach (var candidate in await _service.LookupCandidatesAsync(CanonicalName, ct))
            Candidates.Add(candidate);
        Status = Candidates.Count == 0 ? "No matching artists found." : $"{Candidates.Count} matching artists.";
    });

    [RelayCommand]
    private void SelectAllVariants()
    {
        foreach (var row in Variants)
            row.IsIncluded = true;
    }

    [RelayCommand]
    private Task PreviewAsync() => RunAsync(async ct =>
    {
        // Only the ticked spellings are sent, and the name is trimmed. With no spelling ticked, or
        // a blank name, nothing is requested.
        var names = Variants.Where(v => v.IsIncluded).Select(v => v.Name).ToList();
        if (names.Count == 0 || string.IsNullOrWhiteSpace(CanonicalName))
        {
            Status = "Choose at least one spelling and a standard name.";
            return;
        }

        var preview = await _service.CreatePreviewAsync(names, CanonicalName.Trim(), ct);
        Tracks.Clear();
        foreach (var track in preview.Tracks)
            Tracks.Add(track);
        // The token and Tracks are replaced only after the service returns, so a failed or
        // cancelled preview keeps the previous ones.
        _previewToken = preview.Token;
        Status = $"{preview.Tracks.Count} tracks on {preview.AlbumCount} albums would change.";
    });

    /// <summary>Applies the last preview; a name edited since then needs a new preview.</summary>
    [RelayCommand]
    private Task ApplyAsync() => RunAsync(async ct =>
    {
        if (_previewToken is not { } token)
        {
            Status = "Preview the changes before applying them.";
            return;
        }

        // The token is cleared right after the apply, so the same preview cannot be applied twice.
        // Reloading the groups then reselects the first group.
        Report(await _service.ApplyPreviewAsync(token, WriteFileTags, ct));
        _previewToken = null;
        Tracks.Clear();
        await ReloadGroupsAsync(ct);
        await ReloadHistoryAsync(ct);
    });

    [RelayCommand]
    private void Cancel() => _operation?.Cancel();

    [RelayCommand]
    private Task UndoAsync() => RunOnSessionAsync((id, ct) => _service.UndoAsync(id, RestoreFileTags, ct));

    /// <summary>
    /// The service method already matches the (session id, token) signature, so it is passed as it
    /// is.
    /// </summary>
    [RelayCommand]
    private Task RetryFileWritesAsync() => RunOnSessionAsync(_service.RetryFileWritesAsync);

    /// <summary>
    /// Captures the selected file before the work starts; with nothing selected the command returns
    /// a completed task and calls nothing.
    /// </summary>
    [RelayCommand]
    private Task RetrySelectedFileAsync() => SelectedFile is { } file
        ? RunAsync(async ct =>
        {
            Report(await _service.RetryFileWriteAsync(file.Id, ct));
            await ReloadHistoryAsync(ct);
        })
        : Task.CompletedTask;

    [RelayCommand]
    private Task DeleteMappingAsync() => SelectedMapping is { } mapping
        ? RunAsync(async ct =>
        {
            await _service.DeleteMappingAsync(mapping.Id, ct);
            await ReloadHistoryAsync(ct);
        })
        : Task.CompletedTask;

    /// <summary>
    /// Shared by Undo and Retry: it runs the action on the selected session's id, reports the
    /// result and reloads the history. With no session selected it does nothing.
    /// </summary>
    private Task RunOnSessionAsync(Func<int, CancellationToken, Task<ArtistCorrectionResult>> action) =>
        SelectedSession is { } session
            ? RunAsync(async ct =>
            {
                Report(await action(session.Id, ct));
                await ReloadHistoryAsync(ct);
            })
            : Task.CompletedTask;

    private async Task ReloadGroupsAsync(CancellationToken ct)
    {
        // Passes the focus artist so that its spellings come first. Selecting the first group runs
        // OnSelectedGroupChanged, which resets the variants and the preview.
        var groups = await _service.GetSuggestionsAsync(ct, _focusArtist);
        Groups.Clear();
        foreach (var group in groups)
            Groups.Add(group);
        SelectedGroup = Groups.FirstOrDefault();
    }

    private async Task ReloadHistoryAsync(CancellationToken ct)
    {
        // Remembers the selected session id so the same session is reselected after the reload. If
        // that session is gone, the selection becomes null and Files empties.
        var selectedId = SelectedSession?.Id;
        History.Clear();
        foreach (var session in await _service.GetHistoryAsync(ct))
            History.Add(session);
        SelectedSession = History.FirstOrDefault(s => s.Id == selectedId);
        Mappings.Clear();
        foreach (var mapping in await _service.GetMappingsAsync(ct))
            Mappings.Add(mapping);
    }

    /// <summary>
    /// Issues holds only the conflicts of the latest result.
    /// </summary>
    private void Report(ArtistCorrectionResult result)
    {
        Status = $"{result.TracksChanged} tracks changed; {result.FileWritesSucceeded} file writes succeeded, {result.FileWritesFailed} failed.";
        Issues.Clear();
        foreach (var conflict in result.Conflicts)
            Issues.Add(conflict);
    }

    /// <summary>One operation at a time; Cancel stops it, and any failure is shown as the status.</summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        // A call made while another operation runs returns at once; it is not queued.
        if (IsBusy)
            return;
        IsBusy = true;
        _operation = new CancellationTokenSource();
        try
        {
            await work(_operation.Token);
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled.";
        }
        catch (Exception ex)
        {
            Status = "Failed: " + ex.Message;
        }
        finally
        {
            // Disposed and nulled before IsBusy drops, so a later Cancel cannot reach a finished
            // source.
            _operation.Dispose();
            _operation = null;
            IsBusy = false;
        }
    }

    /// <summary>Closing the dialog stops a running operation.</summary>
    public void Dispose() => _operation?.Cancel();
}
