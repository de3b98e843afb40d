/*
 * Groups the per-track changes of one correction run toward a canonical artist name, and tracks
 * whether the library and mapping changes were undone.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace PelvaZo.Domain.Models;

public sealed class ArtistCorrectionSession
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CanonicalName { get; set; } = "";
    public string MappingChangesJson { get; set; } = "[]";
    public DateTime? LibraryUndoneAt { get; set; }
    public bool MappingsReverted { get; set; }
    public ICollection<ArtistCorrectionChange> Changes { get; set; }
        = new List<ArtistCorrectionChange>();
    /// <summary>
    /// Counts use exact matches on "Succeeded" and "Pending", so other spellings are not counted; a
    /// null LibraryUndoneAt reads as "library applied".
    /// </summary>
    [NotMapped]
    public string Summary
        => $"{CreatedAt:g} — {CanonicalName}: {Changes.Count} tracks; "
        + $"{(LibraryUndoneAt is null ? "library applied" : "library undone")}; "
        + $"{Changes.Count(x => x.FileWriteState == "Succeeded")} file writes, {Changes.Count(x => x.FileWriteState == "Pending")} pending, {Changes.Count(x => x.FileError is not null)} file errors.";
}
