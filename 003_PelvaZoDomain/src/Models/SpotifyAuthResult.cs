namespace PelvaZo.Domain.Models;

/// <summary>
/// Outcome of a Spotify authorisation: the account's display name on success, an error message
/// otherwise.
/// </summary>
public sealed class SpotifyAuthResult
{
    public bool Success { get; init; }
    public string? DisplayName { get; init; }
    public string? ErrorMessage { get; init; }
}
