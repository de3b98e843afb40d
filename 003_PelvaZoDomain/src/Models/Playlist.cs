/*
 * Playlist entity holding its name, plain and AI-generated descriptions and curation hints, type
 * and sort settings, play statistics, stored track index and position, growth limits and thumbnail
 * track. It also has navigation collections for tracks, sessions, generation history, learned
 * preferences, expansion recommendations and excluded tracks.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace PelvaZo.Domain.Models;

public class Playlist
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? AiGeneratedDescription { get; set; }
    /// <summary>
    /// Curation hints are kept as a raw JSON string, and nothing here parses or checks it.
    /// </summary>
    public string? AiGeneratedCurationHintsJson { get; set; }
    public string? AiGeneratedProviderName { get; set; }
    public DateTime? AiGeneratedAt { get; set; }
    public string PlaylistType { get; set; } = string.Empty;
    public string SortOrder { get; set; } = string.Empty;
    public string? SourcePrompt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastPlayedAt { get; set; }
    public int PlayCount { get; set; }
    public int CurrentTrackIndex { get; set; }
    public int CurrentTrackPositionMs { get; set; }
    public bool CanAutoGrow { get; set; }
    public int MaxTrackCount { get; set; }
    public int? ThumbnailTrackId { get; set; }

    /// <summary>
    /// NotMapped keeps this out of the database mapping, so it has no column and stays null unless
    /// code sets it after loading.
    /// </summary>
    [NotMapped]
    public int? SummaryTrackCount { get; set; }

    public Track? ThumbnailTrack { get; set; }
    public DynamicPlaylistConfig? DynamicConfig { get; set; }
    /// <summary>
    /// Each collection starts as an empty list, so items can be added to a new Playlist without
    /// null checks.
    /// </summary>
    public ICollection<PlaylistTrack> Tracks { get; set; } = new List<PlaylistTrack>();
    public ICollection<PlaylistSession> Sessions { get; set; } = new List<PlaylistSession>();
    public ICollection<PlaylistGenerationHistory> GenerationHistory { get; set; } = new List<PlaylistGenerationHistory>();
    public ICollection<LearnedPlaylistPreference> LearnedPreferences { get; set; } = new List<LearnedPlaylistPreference>();
    public ICollection<LibraryExpansionRecommendation> LibraryExpansionRecommendations { get; set; } = new List<LibraryExpansionRecommendation>();
    public ICollection<DynamicPlaylistExcludedTrack> ExcludedTracks { get; set; } = new List<DynamicPlaylistExcludedTrack>();
}
