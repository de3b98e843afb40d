/*
 * One node of a genre tree: a name, a track count, nested child genres and display text.
 */
using System.Collections.ObjectModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

public class GenreNode
{
    public string Name { get; set; } = string.Empty;
    public int TrackCount { get; set; }
    /// <summary>
    /// For a genre named Rock with 12 tracks this yields "Rock (12)".
    /// </summary>
    public string Display => $"{Name} ({TrackCount})";
    public string DisplayName => Name;
    public ObservableCollection<GenreNode> Children { get; } = new();
    public bool HasChildren => Children.Count > 0;
    public string SemanticMatchReason { get; set; } = string.Empty;
}
