namespace PelvaZo.Domain.Models;

/// <summary>
/// Published is false when the publication guard declined, so nothing was written;
/// DestinationPath is the full path the file was (or would have been) written to.
/// </summary>
public sealed record PlaylistExportWriteResult(bool Published, string DestinationPath);
