namespace PelvaZo.Domain.Models;

/// <summary>
/// What file organization does when a track's target path is already taken: leave the track
/// where it is, move it under a numbered name, or replace the file there (kept as a backup).
/// </summary>
public static class FileOrganizationHandling
{
    public static List<string> SupportedConflictModes => ["skip", "rename", "overwrite"];
}
