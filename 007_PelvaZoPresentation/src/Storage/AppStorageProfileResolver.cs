/*
 * Builds the storage profile the app runs with: a PelvaZo folder under the user's local
 * application data, used as both the active and the production data path. A helper walks upward
 * from a start directory looking for the solution file.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.Storage;

public static class AppStorageProfileResolver
{
    public static AppStorageProfile Resolve(string startupDirectory)
    {
        var roamingAppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "PelvaZo");

        // Always returns the production profile, with both data paths pointing at the same
        // PelvaZo folder under local application data.
        return new AppStorageProfile(
            Name: "Production",
            AppDataPath: roamingAppDataPath,
            ProductionAppDataPath: roamingAppDataPath,
            string.Empty);
    }

    /// <summary>
    /// Climbs through parent directories from the given start and returns the first folder that
    /// holds PelvaZo.slnx, or null once it passes the filesystem root.
    /// </summary>
    private static string? TryFindRepositoryRoot(string startupDirectory)
    {
        var current = new DirectoryInfo(startupDirectory);

        while (current is not null)
        {
            var solutionFile = Path.Combine(current.FullName, "PelvaZo.slnx");
            if (File.Exists(solutionFile))
                return current.FullName;

            current = current.Parent;
        }

        return null;
    }
}
