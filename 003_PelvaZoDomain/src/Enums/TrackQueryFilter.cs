namespace PelvaZo.Domain.Enums;

/// <summary>Which tracks a paged track list or album list starts from.</summary>
public enum TrackQueryFilter
{
    None,
    Favorites
}
