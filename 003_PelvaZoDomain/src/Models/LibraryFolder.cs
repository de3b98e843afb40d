/*
 * Records one folder on disk that belongs to the library, whether it is enabled and rescanned at
 * startup, when it was last scanned and how many files that scan counted; Tracks is the collection
 * of tracks linked to it.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// A folder scanned into the library.
/// </summary>
public class LibraryFolder
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string FolderName { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public int LastScanFileCount { get; set; }
    public DateTime? LastScannedAt { get; set; }
    public bool RescanOnStartup { get; set; }
    public DateTime UpdatedAt { get; set; }

    public ICollection<Track> Tracks { get; set; } = new List<Track>();
}
