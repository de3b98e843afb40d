/*
 * Describes one artist card; the labels and HasArtwork are derived, and only ArtworkPath and
 * IsSelected raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class ArtistCardViewModel : ObservableObject
{
    [ObservableProperty]
    private string _artworkPath;

    [ObservableProperty]
    private bool _isSelected;

    public string Name { get; set; } = string.Empty;
    public int AlbumCount { get; set; }
    public int TrackCount { get; set; }
    public string SemanticMatchReason { get; set; }

    public string DisplayName => Name;
    public bool HasArtwork => !string.IsNullOrWhiteSpace(ArtworkPath);
    /// <summary>
    /// Adds "s" unless the count is exactly one: 1 gives "1 album", 0 gives "0 albums".
    /// </summary>
    public string AlbumCountDisplay => $"{AlbumCount} album{(AlbumCount != 1 ? "s" : "")}";
    public string TrackCountDisplay => $"{TrackCount} track{(TrackCount != 1 ? "s" : "")}";

    partial void OnArtworkPathChanged(string value)
    {
        // HasArtwork is computed from ArtworkPath, so bindings need this to refresh.
        OnPropertyChanged("HasArtwork");
    }
}
