/*
 * Holds the folder tree and the tracks of the chosen folder, and turns user actions on folders
 * into events for an owner to handle. The loaders refill the existing collections instead of
 * replacing them, so bound views keep their collection instances. The folder commands only raise
 * their matching event.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Services.Events;
using PelvaZo.Presentation.Services;
using System.Linq.Expressions;

namespace PelvaZo.UI.ViewModels;

public partial class LocationTreeViewModel : ObservableObject
{
    public event EventHandler<FolderNode?>? FolderSelected;
    public event EventHandler<FolderNode>? ExcludeFolderRequested;
    public event EventHandler<FolderNode>? RescanFolderRequested;
    public event EventHandler<FolderNode>? OpenFolderRequested;
    public event EventHandler<FolderNode>? QueueFolderRequested;

    /// <summary>
    /// Clearing then adding one item at a time gives bound views a reset followed by one add
    /// notification per folder.
    /// </summary>
    public void LoadFolders(IReadOnlyList<FolderNode> folders)
    {
        Folders.Clear();
        foreach (var f in folders) Folders.Add(f);
    }

    public void LoadTracks(IReadOnlyList<Track> tracks)
    {
        FolderTracks.Clear();
        // Each track is wrapped in a new row without semantic-match data.
        foreach (var t in tracks) FolderTracks.Add(new TrackViewModel(t));
    }

    /// <summary>
    /// SelectedFolder is set before the event is raised, so handlers read the new value; null is
    /// also raised, to signal a cleared selection.
    /// </summary>
    public void SelectFolder(FolderNode? folder)
    {
        SelectedFolder = folder;
        FolderSelected?.Invoke(this, folder);
    }

    /// <summary>
    /// With no subscriber attached, this command does nothing.
    /// </summary>
    [RelayCommand]
    private void ExcludeFolder(FolderNode folder) => ExcludeFolderRequested?.Invoke(this, folder);

    [RelayCommand]
    private void RescanFolder(FolderNode folder) => RescanFolderRequested?.Invoke(this, folder);

    [RelayCommand]
    private void OpenFolder(FolderNode folder) => OpenFolderRequested?.Invoke(this, folder);

    [RelayCommand]
    private void QueueFolder(FolderNode folder) => QueueFolderRequested?.Invoke(this, folder);

    public ObservableCollection<FolderNode> Folders { get; } = new();
    public ObservableCollection<TrackViewModel> FolderTracks { get; } = new();

    /// <summary>
    /// Setting this generated property directly sends a change notification but does not raise
    /// FolderSelected.
    /// </summary>
    [ObservableProperty]
    private FolderNode? selectedFolder;
}
