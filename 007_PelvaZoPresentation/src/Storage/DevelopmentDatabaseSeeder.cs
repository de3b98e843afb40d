/*
 * Gives a development profile its own copy of the production database the first time it is needed.
 * EnsureSeeded does nothing unless the profile is development and its database file is absent.
 * Otherwise it copies the main file and any -wal and -shm companions. On an I/O or permission
 * failure it removes whatever was copied, so the next run starts over, and rethrows as an
 * InvalidOperationException that names both paths.
 */
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Presentation.Storage;

public sealed class DevelopmentDatabaseSeeder
{
    private readonly AppStorageProfile _storageProfile;
    private readonly ILogger<DevelopmentDatabaseSeeder> _logger;

    public DevelopmentDatabaseSeeder(AppStorageProfile storageProfile, ILogger<DevelopmentDatabaseSeeder> logger)
    {
        _storageProfile = storageProfile;
        _logger = logger;
    }

    public void EnsureSeeded()
    {
        // An existing development database is never overwritten, so seeding happens at most once
        // per data folder.
        if (!_storageProfile.IsDevelopment || File.Exists(_storageProfile.DatabasePath))
            return;

        // With no production file to clone, the method returns without error and the development
        // profile starts empty.
        if (!File.Exists(_storageProfile.ProductionDatabasePath))
        {
            _logger.LogInformation(
                "No production database found at {ProductionDatabasePath}; development profile will start with a clean database.",
                _storageProfile.ProductionDatabasePath);
            return;
        }

        // The development folder may not exist yet, and File.Copy would fail without it.
        Directory.CreateDirectory(_storageProfile.AppDataPath);

        // Companion files left behind without a main database are removed first. The copies below
        // use overwrite: false and would otherwise throw.
        DeleteIfExists(_storageProfile.DatabasePath + "-wal");
        DeleteIfExists(_storageProfile.DatabasePath + "-shm");

        try
        {
            File.Copy(_storageProfile.ProductionDatabasePath, _storageProfile.DatabasePath, overwrite: false);
            CopyIfExists(_storageProfile.ProductionDatabasePath + "-wal", _storageProfile.DatabasePath + "-wal");
            CopyIfExists(_storageProfile.ProductionDatabasePath + "-shm", _storageProfile.DatabasePath + "-shm");
        }
        catch (IOException ex)
        {
            // Removes the main file and both companions. A half-copied main file would otherwise
            // pass the existence check at the top, and seeding would never be retried.
            CleanupPartialCopy();
            throw CreateCopyException(ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            CleanupPartialCopy();
            throw CreateCopyException(ex);
        }

        _logger.LogInformation(
            "Cloned production database into development profile at {DevelopmentDatabasePath}.",
            _storageProfile.DatabasePath);
    }

    private InvalidOperationException CreateCopyException(Exception innerException)
    {
        return new InvalidOperationException(
            $"Unable to clone the production database from '{_storageProfile.ProductionDatabasePath}' to '{_storageProfile.DatabasePath}'. Check that the source is not in use and that the destination is writable.",
            innerException);
    }

    private void CleanupPartialCopy()
    {
        DeleteIfExists(_storageProfile.DatabasePath);
        DeleteIfExists(_storageProfile.DatabasePath + "-wal");
        DeleteIfExists(_storageProfile.DatabasePath + "-shm");
    }

    /// <summary>
    /// A missing source companion is skipped, since a database may have none.
    /// </summary>
    private static void CopyIfExists(string sourcePath, string targetPath)
    {
        if (File.Exists(sourcePath))
            File.Copy(sourcePath, targetPath, overwrite: false);
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
