/*
 * Prepares on-disk storage at startup by creating the data and log folders and, for a development
 * profile, seeding its database from a copy of the production database file plus any "-wal" and
 * "-shm" side files. EnsureInitialized is the entry point, and every path it uses comes from the
 * injected AppStorageProfile. A development database that already exists is never replaced, and a
 * failed copy is rolled back.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.Services;

public sealed class DevelopmentStorageBootstrapper
{
    private readonly AppStorageProfile _storageProfile;
    private readonly IApiCredentialProvider _credentialProvider;
    private readonly ILogger<DevelopmentStorageBootstrapper> _logger;

    public DevelopmentStorageBootstrapper(
        AppStorageProfile storageProfile,
        IApiCredentialProvider credentialProvider,
        ILogger<DevelopmentStorageBootstrapper> logger)
    {
        _storageProfile = storageProfile;
        _credentialProvider = credentialProvider;
        _logger = logger;
    }

    public void EnsureInitialized()
    {
        // CreateDirectory does nothing when the folder exists, so calling EnsureInitialized again
        // is harmless.
        Directory.CreateDirectory(_storageProfile.AppDataPath);
        Directory.CreateDirectory(_storageProfile.LogDirectoryPath);

        // Only a development profile is seeded; otherwise the code just logs the profile's paths.
        if (_storageProfile.IsDevelopment)
        {
            EnsureDevelopmentDatabaseSeeded();
            _logger.LogInformation(
                "Using {ProfileName} storage profile. Data root: {AppDataPath}. Database: {DatabasePath}.",
                _storageProfile.Name,
                _storageProfile.AppDataPath,
                _storageProfile.DatabasePath);
        }
        else
        {
            _logger.LogInformation(
                "Using {ProfileName} storage profile. Data root: {AppDataPath}. Database: {DatabasePath}.",
                _storageProfile.Name,
                _storageProfile.AppDataPath,
                _storageProfile.DatabasePath);
        }
    }

    private void EnsureDevelopmentDatabaseSeeded()
    {
        // An existing development database is kept as it is, so seeding happens at most once
        // unless that file is removed.
        if (File.Exists(_storageProfile.DatabasePath))
        {
            return;
        }

        // With no production file there is nothing to clone, and the development profile starts
        // without a database file.
        if (!File.Exists(_storageProfile.ProductionDatabasePath))
        {
            _logger.LogInformation(
                "No production database found at {ProductionDatabasePath}; development profile will start with a clean database.",
                _storageProfile.ProductionDatabasePath);
            return;
        }

        Directory.CreateDirectory(_storageProfile.AppDataPath);
        // Leftover side files must go first, because CopyIfExists copies with overwrite false and
        // would throw if a target were already present.
        DeleteIfExists(_storageProfile.DatabasePath + "-wal");
        DeleteIfExists(_storageProfile.DatabasePath + "-shm");

        try
        {
            // The main file is copied before its side files, and an existing target raises
            // IOException instead of being overwritten.
            File.Copy(_storageProfile.ProductionDatabasePath, _storageProfile.DatabasePath, overwrite: false);
            CopyIfExists(_storageProfile.ProductionDatabasePath + "-wal", _storageProfile.DatabasePath + "-wal");
            CopyIfExists(_storageProfile.ProductionDatabasePath + "-shm", _storageProfile.DatabasePath + "-shm");
        }
        catch (IOException ex)
        {
            // Removing the partial copies stops the next startup from taking the early return
            // above and keeping a half-cloned database.
            DeleteIfExists(_storageProfile.DatabasePath);
            DeleteIfExists(_storageProfile.DatabasePath + "-wal");
            DeleteIfExists(_storageProfile.DatabasePath + "-shm");
            throw new InvalidOperationException(
                $"Unable to clone the production database from '{_storageProfile.ProductionDatabasePath}' to '{_storageProfile.DatabasePath}'. Close any running production instance and try again.",
                ex);
        }

        _logger.LogInformation(
            "Cloned production database into development profile at {DevelopmentDatabasePath}.",
            _storageProfile.DatabasePath);
    }

    private static void CopyIfExists(string sourcePath, string targetPath)
    {
        if (File.Exists(sourcePath))
        {
            File.Copy(sourcePath, targetPath, overwrite: false);
        }
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
