/*
 * Each method opens its own short-lived context from the factory, so calls share no tracked state.
 * Reads use AsNoTracking and sort by folder path. Adding normalizes the path before looking for a
 * duplicate, so a relative form or one with a trailing separator finds the same row. Removal
 * deletes the folder's tracks and then the folder itself with set-based deletes.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Library;

/// <summary>The library folders kept in the database: listed, added, switched on and off, removed.</summary>
public sealed class LibraryFolderService(IDbContextFactory<PelvaZoDbContext> contextFactory) : ILibraryFolderService
{
    public async Task<IReadOnlyList<LibraryFolder>> GetAllFoldersAsync(CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        return await db.LibraryFolders.AsNoTracking().OrderBy(f => f.FolderPath).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<LibraryFolder>> GetStartupScanFoldersAsync(CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        // Both flags must be set, so a disabled folder is left out even when RescanOnStartup is
        // true.
        return await db.LibraryFolders.AsNoTracking()
            .Where(f => f.IsEnabled && f.RescanOnStartup)
            .OrderBy(f => f.FolderPath)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Adds the folder, enabled, under its full path; a folder already in the library is returned
    /// as it is.
    /// </summary>
    public async Task<LibraryFolder> AddFolderAsync(string folderPath, CancellationToken ct = default)
    {
        // GetFullPath resolves relative parts, then one trailing separator is trimmed, e.g.
        // "music/../music/" from "/home/u" gives "/home/u/music".
        var fullPath = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(fullPath))
            throw new DirectoryNotFoundException($"Folder not found: {fullPath}");

        await using var db = await contextFactory.CreateDbContextAsync(ct);
        // This is an exact string match, so it finds only a row stored in the same normalized
        // form.
        var existing = await db.LibraryFolders.FirstOrDefaultAsync(f => f.FolderPath == fullPath, ct);
        if (existing is not null)
            return existing;

        var now = DateTime.UtcNow;
        // When the path has no last segment, GetFileName returns an empty name and the full path
        // is used instead.
        var folder = new LibraryFolder
        {
            FolderPath = fullPath,
            FolderName = Path.GetFileName(fullPath) is { Length: > 0 } name ? name : fullPath,
            IsEnabled = true,
            CreatedAt = now,
            UpdatedAt = now
        };
        db.LibraryFolders.Add(folder);
        await db.SaveChangesAsync(ct);
        return folder;
    }

    public async Task UpdateFolderAsync(int id, bool isEnabled, bool rescanOnStartup, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var folder = await db.LibraryFolders.FirstOrDefaultAsync(f => f.Id == id, ct);
        // An unknown id is ignored rather than reported.
        if (folder is null)
            return;
        folder.IsEnabled = isEnabled;
        folder.RescanOnStartup = rescanOnStartup;
        folder.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Removes the folder and the tracks scanned from it; the files stay on disk.</summary>
    public async Task RemoveFolderAsync(int id, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        // ExecuteDeleteAsync runs straight against the database and skips change tracking. The two
        // deletes are separate statements, so a failure after the first leaves the folder row with
        // no tracks.
        await db.Tracks.Where(t => t.LibraryFolderId == id).ExecuteDeleteAsync(ct);
        await db.LibraryFolders.Where(f => f.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task<int> GetTrackCountAsync(int libraryFolderId, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        return await db.Tracks.CountAsync(t => t.LibraryFolderId == libraryFolderId, ct);
    }
}
