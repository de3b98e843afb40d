/*
 * Stores one source's settings, a priority and an enabled flag, beside the health of its fetching:
 * a down flag, an error message and when it last fetched.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// Settings and health of one metadata source.
/// </summary>
public class MetadataSourcesConfig
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? FetchErrorMessage { get; set; }
    public bool IsDown { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime? LastFetchedAt { get; set; }
    public int Priority { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
