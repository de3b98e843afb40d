/*
 * Links one playlist to one excluded track and records when it was excluded; ExcludedAt has no
 * default.
 */
using System;

namespace PelvaZo.Domain.Models;

public class DynamicPlaylistExcludedTrack
{
    public int Id { get; set; }
    public int PlaylistId { get; set; }
    public int TrackId { get; set; }
    public DateTime ExcludedAt { get; set; }

    // Navigation properties
    public Playlist? Playlist { get; set; }
    public Track? Track { get; set; }
}
