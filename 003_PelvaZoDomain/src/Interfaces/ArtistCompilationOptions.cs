namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Options for building a single playlist from one or more artists.
/// </summary>
public record ArtistCompilationOptions
{
    /// <summary>
    /// Required forces assignment in initializers but still allows an empty list.
    /// </summary>
    public required IReadOnlyList<string> ArtistNames { get; init; }
    public string PlaylistName { get; init; } = string.Empty;
    public bool TopTracksOnly { get; init; }
    public int TopTracksThreshold { get; init; } = 5;
    public int MinimumRating { get; init; }
}
