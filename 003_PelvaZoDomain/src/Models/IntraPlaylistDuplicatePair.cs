using PelvaZo.Domain.Enums;

namespace PelvaZo.Domain.Models;

/// <summary>
/// One same-song pair discovered inside a single playlist. <see cref="KeepTrackId"/> is the
/// copy the dedupe action preserves and <see cref="RemoveTrackId"/>
/// is the redundant copy that one action deletes.
/// </summary>
public record IntraPlaylistDuplicatePair(
    int KeepTrackId,
    string KeepTitle,
    string KeepArtist,
    int RemoveTrackId,
    string RemoveTitle,
    string RemoveArtist,
    DuplicateConfidence Confidence,
    string Reason);
