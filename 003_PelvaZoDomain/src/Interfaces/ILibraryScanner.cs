using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Interface for library scanning operations.
/// Follows the Interface Segregation Principle (ISP) by exposing only scanning operations.
/// </summary>
public interface ILibraryScanner
{
    /// <summary>
    /// Initiates a full scan of a music folder, extracting metadata and updating the library.
    /// </summary>
    /// <param name="folderPath">Path to the music folder to scan.</param>
    /// <param name="progress">Optional progress reporting.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <exception cref="OperationCanceledException">Thrown when cancellation is requested.</exception>
    Task ScanFolderAsync(
        string folderPath,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rescans an existing library folder, updating metadata for all tracks.
    /// </summary>
    /// <param name="libraryFolderId">ID of the library folder to rescan.</param>
    /// <param name="progress">Optional progress reporting.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    Task RescanFolderAsync(
        int libraryFolderId,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-reads tags from the physical files for the specified track IDs and updates
    /// the database. Useful for recalculating the Mood tag after the algorithm changes.
    /// </summary>
    /// <returns>Number of tracks successfully re-synced.</returns>
    Task<int> RescanTracksAsync(
        IReadOnlyList<int> trackIds,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
