namespace PelvaZo.Services.LibraryScanning;

/// <summary>
/// Erases library metadata. User media on disk is intentionally untouched.
/// </summary>
public interface ILibraryResetService
{
    /// <summary>Reports current total, including disabled and offline roots, without changing data.</summary>
    Task<int> GetLibraryTrackCountAsync();

    /// <summary>Clears scan sessions, artwork references, library metadata tables, and their children while leaving the database schema intact.</summary>
    Task ResetLibraryAsync(CancellationToken cancellationToken = default);
}
