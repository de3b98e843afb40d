namespace PelvaZo.Domain.Models;

/// <summary>
/// Supported playlist export formats.
/// </summary>
public enum PlaylistExportFormat
{
    /// <summary>
    /// File formats offered for playlist export.
    /// </summary>
    M3u,
    Pls
}
