/*
 * Records one track's artist and album-artist correction within a session: the values before and
 * after, which fields were to be updated or later reverted, the original file tags as JSON, and
 * the state of writing to and restoring the file at FilePath.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace PelvaZo.Domain.Models;

public sealed class ArtistCorrectionChange
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    public int TrackId { get; set; }
    public string? ArtistBefore { get; set; }
    public string? AlbumArtistBefore { get; set; }
    public string? ArtistAfter { get; set; }
    public string? AlbumArtistAfter { get; set; }
    public bool UpdateArtist { get; set; }
    public bool UpdateAlbumArtist { get; set; }
    public bool ArtistReverted { get; set; }
    public bool AlbumArtistReverted { get; set; }
    public string FilePath { get; set; } = "";
    public bool FileWriteRequested { get; set; }
    public string FileWriteState { get; set; } = "Not requested";
    public string? OriginalArtistTagsJson { get; set; }
    public string? OriginalAlbumArtistTagsJson { get; set; }
    public string FileUndoState { get; set; } = "Not requested";
    public string? FileError { get; set; }
    public ArtistCorrectionSession Session { get; set; } = null!;
    /// <summary>
    /// Computed rather than stored, because NotMapped excludes it from database mapping; with
    /// defaults it reads "x.mp3 — write: Not requested; restore: Not requested".
    /// </summary>
    [NotMapped]
    public string FileSummary
        => $"{FilePath} — write: {FileWriteState}; restore: {FileUndoState}";
}
