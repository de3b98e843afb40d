namespace PelvaZo.Domain.Models;

/// <summary>
/// One folder in the library's folder tree; Path is its full path on disk and Children holds its
/// sub-folders, empty for a leaf.
/// </summary>
public class FolderNode
{
    public string Path { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public int TrackCount { get; init; }
    public int LibraryFolderId { get; init; }
    public bool IsExcluded { get; init; }
    public List<FolderNode> Children { get; init; } = [];
}
