/*
 * Reports import progress as a processed count against a total, with the current track's title.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public class SpotifyImportProgress
{
    public int Processed { get; init; }
    public int Total { get; init; }
    public required string CurrentTrackTitle { get; init; }
}
