using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services;

internal static class TrackQueryExtensions
{
    /// <summary>Includes every tag collection and the vocal and production rows of the tracks.</summary>
    public static IQueryable<Track> WithTags(this IQueryable<Track> tracks) => tracks
        .AsSplitQuery()
        .Include(t => t.Genres)
        .Include(t => t.Subgenres)
        .Include(t => t.Moods)
        .Include(t => t.Themes)
        .Include(t => t.Instruments)
        .Include(t => t.VocalCharacteristics)
        .Include(t => t.ProductionStyle);
}
