namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Owns the track Favorite flag and its synthetic Favorites playlist membership.
/// </summary>
public interface ITrackFavoriteService
{
    /// <summary>
    /// Toggling returns the new favorite state and also updates membership of the Favorites
    /// playlist.
    /// </summary>
    event EventHandler<TrackFavoriteChangedEventArgs>? FavoriteChanged;
    Task<bool> ToggleFavoriteAsync(int trackId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sets every listed track to the same flag; an empty collection changes nothing.
    /// </summary>
    Task SetFavoritesAsync(IReadOnlyCollection<int> trackIds, bool isFavorite, CancellationToken cancellationToken = default);
}
