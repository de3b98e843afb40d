using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Interface for managing library folders and scan configuration.
/// Follows the Interface Segregation Principle (ISP) by exposing only folder configuration operations.
/// </summary>
public interface ILibraryFolderService
{
    /// <summary>
    /// Gets all configured library folders.
    /// </summary>
    Task<IReadOnlyList<LibraryFolder>> GetAllFoldersAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns only the folders to rescan at startup, as set by rescanOnStartup in
    /// UpdateFolderAsync.
    /// </summary>
    Task<IReadOnlyList<LibraryFolder>> GetStartupScanFoldersAsync(CancellationToken ct = default);

    /// <summary>
    /// Adds a new library folder.
    /// </summary>
    /// <param name="folderPath">Path to the folder.</param>
    Task<LibraryFolder> AddFolderAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing library folder.
    /// </summary>
    /// <param name="id">Folder ID.</param>
    /// <param name="isEnabled">Whether scanning is enabled for this folder.</param>
    /// <param name="rescanOnStartup">Whether to automatically rescan on startup.</param>
    Task UpdateFolderAsync(int id, bool isEnabled, bool rescanOnStartup, CancellationToken ct = default);

    /// <summary>
    /// Removes a library folder.
    /// </summary>
    Task RemoveFolderAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Gets the number of tracks in a specific library folder.
    /// </summary>
    Task<int> GetTrackCountAsync(int libraryFolderId, CancellationToken ct = default);
}
