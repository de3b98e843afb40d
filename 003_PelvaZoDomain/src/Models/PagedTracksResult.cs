namespace PelvaZo.Domain.Models;

/// <summary>One page of tracks; Page counts from 1 and TotalCount covers every page.</summary>
public sealed class PagedTracksResult
{
    public IReadOnlyList<Track> Items { get; init; } = [];
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
}
