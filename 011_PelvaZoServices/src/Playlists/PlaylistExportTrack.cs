namespace PelvaZo.Services.Playlists;

/// <summary>One playlist entry as an exported playlist file lists it.</summary>
public sealed record PlaylistExportTrack(int TrackId, string FilePath, string? Artist, string? Title, int? DurationMs);
