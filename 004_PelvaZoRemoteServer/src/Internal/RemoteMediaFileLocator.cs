using PelvaZo.Data;
using PelvaZo.Remote.Server.Abstractions;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Finds a track's audio file through its stored path; the content type follows the file's
/// extension.
/// </summary>
internal sealed class RemoteMediaFileLocator(IDbContextFactory<PelvaZoDbContext> factory) : IRemoteMediaFileLocator
{
    /// <summary>ASP.NET Core's table, with the audio types it lacks or files as video.</summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new()
    {
        Mappings = { [".flac"] = "audio/flac", [".ogg"] = "audio/ogg", [".opus"] = "audio/ogg", [".mp4"] = "audio/mp4" },
    };

    /// <summary>Null for an unknown track id or a file missing on disk.</summary>
    public async Task<RemoteMediaFile?> LocateAsync(int trackId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var path = await db.Tracks.AsNoTracking().Where(t => t.Id == trackId).Select(t => t.FilePath).FirstOrDefaultAsync(ct);
        var file = path is null ? null : new FileInfo(path);
        if (file is not { Exists: true })
            return null;
        var contentType = ContentTypes.TryGetContentType(file.Name, out var type) ? type : "application/octet-stream";
        return new RemoteMediaFile(file.FullName, contentType, file.Length, file.LastWriteTimeUtc);
    }
}
