namespace PelvaZo.Domain.Enums;

/// <summary>Column a paged track list is ordered by; ties fall back to artist, album and track number.</summary>
public enum TrackSortColumn
{
    Artist,
    Title,
    Album,
    Year,
    PlayCount,
    DateAdded
}
