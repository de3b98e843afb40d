namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Wire shape for paged list endpoints. Lives in the remote-contracts
/// project so the server and client can share the type.
/// </summary>
public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Page,
    int PageSize,
    int TotalCount)
{
    /// <summary>Total pages, derived. 0 when PageSize is 0 (defensive).</summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 0;
}
