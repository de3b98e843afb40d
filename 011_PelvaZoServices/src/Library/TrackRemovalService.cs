using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Services.Library;

/// <summary>
/// Takes tracks out of the library, and when asked also deletes their files; a file that cannot be
/// deleted leaves its track removed from the library all the same.
/// </summary>
public sealed class TrackRemovalService(IDbContextFactory<PelvaZoDbContext> contextFactory) : ITrackRemovalService
{
    public event EventHandler<TracksRemovedEventArgs>? TracksRemoved;

    public async Task RemoveTracksAsync(IEnumerable<int> trackIds, bool deleteFromDisk, CancellationToken cancellationToken = default)
    {
        var ids = trackIds.Distinct().ToList();
        if (ids.Count == 0)
            return;

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var paths = await db.Tracks.Where(t => ids.Contains(t.Id)).Select(t => t.FilePath).ToListAsync(cancellationToken);
        await db.Tracks.Where(t => ids.Contains(t.Id)).ExecuteDeleteAsync(cancellationToken);

        if (deleteFromDisk)
        {
            foreach (var path in paths)
            {
                try { File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        TracksRemoved?.Invoke(this, new TracksRemovedEventArgs(ids, deleteFromDisk));
    }
}
