using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.Services;

internal static class AppStorageProfileResolver
{
    /// <summary>
    /// Always returns the production profile; startupDirectory is not read here, and the empty last
    /// argument is passed as is.
    /// </summary>
    public static AppStorageProfile Resolve(string startupDirectory)
    {
        var productionDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaZo");
        return new(
            "Production",
            productionDataPath,
            productionDataPath,
            string.Empty);
    }

    /// <summary>
    /// Walks from startupDirectory up through each parent and returns the first folder holding
    /// src/PelvaZo.slnx, or null once the root is passed.
    /// </summary>
    private static string? TryFindRepositoryRoot(string startupDirectory)
    {
        for (var current = new DirectoryInfo(startupDirectory); current is not null; current = current.Parent)
        {
            if (File.Exists(Path.Combine(current.FullName, "src", "PelvaZo.slnx")))
            {
                return current.FullName;
            }
        }

        return null;
    }
}
