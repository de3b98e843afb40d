/*
 * Creates the app data and log directories on every call, then, only for a development profile,
 * seeds the database and known credentials. It then logs the profile name, data root and database
 * path. Only the development log line includes how many credentials were seeded. The directory
 * creation comes first, so seeding and logging can rely on both paths existing.
 */
using PelvaZo.Domain.Models;
using PelvaZo.Services.Security;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Presentation.Storage;

public sealed class DevelopmentStorageBootstrapper
{
    /// <summary>
    /// Each entry pairs a resource name with a user name, and the whole list goes to the credential
    /// provider for development seeding.
    /// </summary>
    private static readonly IReadOnlyList<(string Resource, string UserName)> KnownCredentialResources =
    [
        ("MusicPlayer:LastFm", "apikey"),
        ("MusicPlayer:Genius", "token"),
        ("MusicPlayer:Discogs", "token"),
        ("MusicPlayer:TheAudioDb", "apikey"),
        ("MusicPlayer:AcoustId", "apikey"),
        ("PelvaZo:AnthropicApiKey", "apikey"),
    ];

    private readonly AppStorageProfile _storageProfile;
    private readonly DevelopmentDatabaseSeeder _databaseSeeder;
    private readonly CredentialStoreApiCredentialProvider _credentialProvider;
    private readonly ILogger<DevelopmentStorageBootstrapper> _logger;

    public DevelopmentStorageBootstrapper(
        AppStorageProfile storageProfile,
        DevelopmentDatabaseSeeder databaseSeeder,
        CredentialStoreApiCredentialProvider credentialProvider,
        ILogger<DevelopmentStorageBootstrapper> logger)
    {
        _storageProfile = storageProfile;
        _databaseSeeder = databaseSeeder;
        _credentialProvider = credentialProvider;
        _logger = logger;
    }

    public void EnsureInitialized()
    {
        // CreateDirectory succeeds without change when the directory already exists, so this can
        // run on every start.
        Directory.CreateDirectory(_storageProfile.AppDataPath);
        Directory.CreateDirectory(_storageProfile.LogDirectoryPath);

        if (_storageProfile.IsDevelopment)
        {
            _databaseSeeder.EnsureSeeded();
            // The returned count is only used in the log message below.
            var seededCredentials = _credentialProvider.EnsureDevelopmentCredentialsSeeded(KnownCredentialResources);

            _logger.LogInformation(
                "Using {ProfileName} storage profile. Data root: {AppDataPath}. Database: {DatabasePath}. Seeded {CredentialCount} development credential(s).",
                _storageProfile.Name,
                _storageProfile.AppDataPath,
                _storageProfile.DatabasePath,
                seededCredentials);

            // Returning here keeps the non-development log line from also being written.
            return;
        }

        _logger.LogInformation(
            "Using {ProfileName} storage profile. Data root: {AppDataPath}. Database: {DatabasePath}.",
            _storageProfile.Name,
            _storageProfile.AppDataPath,
            _storageProfile.DatabasePath);
    }
}
