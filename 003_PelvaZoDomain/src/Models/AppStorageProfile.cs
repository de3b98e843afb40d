/*
 * Describes one storage location and derives each app file path under AppDataPath, except the
 * production database path, which resolves under ProductionAppDataPath.
 */
namespace PelvaZo.Domain.Models;

public sealed record AppStorageProfile(
    string Name,
    string AppDataPath,
    string ProductionAppDataPath,
    string CredentialPrefix
)
{
    /// <summary>
    /// A non-blank prefix marks development, so a null, empty or whitespace-only prefix means
    /// production.
    /// </summary>
    public bool IsDevelopment => !string.IsNullOrWhiteSpace(CredentialPrefix);

    public string DatabasePath => Path.Combine(AppDataPath, "pelvazo.db");

    public string ProductionDatabasePath => Path.Combine(ProductionAppDataPath, "pelvazo.db");

    public string LogDirectoryPath => Path.Combine(AppDataPath, "logs");

    public string WindowSizesPath => Path.Combine(AppDataPath, "window-sizes.json");

    public string TrackColumnsPath => Path.Combine(AppDataPath, "track-columns.json");

    public string ArtworkCacheDirectoryPath => Path.Combine(AppDataPath, "artwork");

    public string TranslateCredentialResource(string logicalResourceName)
    {
        // Production returns the name unchanged; development prepends the prefix, so a prefix of
        // "dev-" turns "token" into "dev-token".
        if (!IsDevelopment)
        {
            return logicalResourceName;
        }

        return $"{CredentialPrefix}{logicalResourceName}";
    }
}
