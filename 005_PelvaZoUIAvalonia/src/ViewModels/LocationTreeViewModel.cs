/*
 * Holds a location panel's folder tree, its selected folder and the tracks shown for a folder.
 * Selecting a folder stores it and raises FolderSelected. The exclude, rescan, open and queue
 * commands do no work themselves; each raises its matching event for subscribers, passing the
 * command's folder or, when that is null, the current selection. LoadTracks replaces the track
 * list wholesale, wrapping each track in a new TrackViewModel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using PelvaZo.Domain.Models;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LocationTreeViewModel : ObservableObject
{
    public ObservableCollection<FolderNode> Folders { get; } = new();

    [ObservableProperty]
    private FolderNode? _selectedFolder;

    [RelayCommand]
    public void SelectFolder(FolderNode? folder)
    {
        // The selection is set before the event fires, so handlers that read SelectedFolder
        // already see the new value.
        SelectedFolder = folder;
        FolderSelected?.Invoke(this, folder);
    }

    public event EventHandler<FolderNode?>? FolderSelected;
    public event EventHandler<FolderNode?>? ExcludeFolderRequested;
    public event EventHandler<FolderNode?>? RescanFolderRequested;
    public event EventHandler<FolderNode?>? OpenFolderRequested;
    public event EventHandler<FolderNode?>? QueueFolderRequested;

    public ObservableCollection<TrackViewModel> FolderTracks { get; } = new();

    public void LoadTracks(IReadOnlyList<Track> tracks)
    {
        // Clearing first means the list holds only the latest call's tracks, and an empty input
        // leaves it empty.
        FolderTracks.Clear();
        foreach (var t in tracks)
            FolderTracks.Add(new TrackViewModel(t));
    }

    [RelayCommand]
    private void ExcludeFolder(FolderNode? folder)
    {
        // If both the argument and the selection are null, the event is still raised, with null.
        ExcludeFolderRequested?.Invoke(this, folder ?? SelectedFolder);
    }

    [RelayCommand]
    private void RescanFolder(FolderNode? folder)
    {
        RescanFolderRequested?.Invoke(this, folder ?? SelectedFolder);
    }

    [RelayCommand]
    private void OpenFolder(FolderNode? folder)
    {
        OpenFolderRequested?.Invoke(this, folder ?? SelectedFolder);
    }

    [RelayCommand]
    private void QueueFolder(FolderNode? folder)
    {
        QueueFolderRequested?.Invoke(this, folder ?? SelectedFolder);
    }
}

public class FolderNode
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public ObservableCollection<FolderNode> Children { get; } = new();
    /// <summary>
    /// Alias of FullPath: reading or writing either one touches the same stored value.
    /// </summary>
    public string Path
    {
        get => FullPath;
        set => FullPath = value;
    }
    public int LibraryFolderId { get; set; }
    public int TrackCount { get; set; }
    public bool IsExcluded { get; set; }
    /// <summary>
    /// For Name "Rock" and TrackCount 12 this yields "Rock (12)".
    /// </summary>
    public string Display => $"{Name} ({TrackCount})";
    public string DisplayName => Name;
    public bool HasChildren => Children.Count > 0;
}
