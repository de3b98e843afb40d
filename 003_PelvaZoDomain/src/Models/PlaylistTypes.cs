namespace PelvaZo.Domain.Models;

/// <summary>
/// The values are stored as lowercase strings, so they must match exactly when compared.
/// </summary>
public static class PlaylistTypes
{
    public const string Static = "static";
    public const string Dynamic = "dynamic";

    /// <summary>
    /// The user's one synthetic Favorites playlist, pinned to sidebar position
    /// 0. Typeless generation and dynamic selection exclude it; composing it
    /// into an output and exporting it are permitted.
    /// </summary>
    public const string Favorites = "favorites";
}
