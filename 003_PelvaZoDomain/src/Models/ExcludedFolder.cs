namespace PelvaZo.Domain.Models;

/// <summary>
/// A sub-folder of a library folder that scans skip.
/// </summary>
public class ExcludedFolder
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public int LibraryFolderId { get; set; }
    public string SubFolderPath { get; set; } = string.Empty;

    public LibraryFolder LibraryFolder { get; set; } = null!;
}
