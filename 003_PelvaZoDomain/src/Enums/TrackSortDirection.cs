namespace PelvaZo.Domain.Enums;

public enum TrackSortDirection
{
    Ascending,
    Descending
}
