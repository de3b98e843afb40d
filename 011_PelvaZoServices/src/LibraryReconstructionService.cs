using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Services;

/// <summary>
/// Empties the library so it can be rebuilt by scanning again: every track row goes, with its
/// genre and metadata rows, while the audio files stay on disk.
/// </summary>
public sealed class LibraryReconstructionService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    ITrackRemovalService trackRemoval)
{
    /// <summary>Removes every track; returns how many tracks and genre links were removed.</summary>
    public async Task<(int Songs, int Genres)> ResetEntireLibraryAsync(CancellationToken cancellationToken = default)
    {
        List<int> ids;
        int genres;
        await using (var db = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            ids = await db.Tracks.Select(t => t.Id).ToListAsync(cancellationToken);
            genres = await db.TrackGenres.CountAsync(cancellationToken);
        }

        await trackRemoval.RemoveTracksAsync(ids, deleteFromDisk: false, cancellationToken);
        return (ids.Count, genres);
    }
}
