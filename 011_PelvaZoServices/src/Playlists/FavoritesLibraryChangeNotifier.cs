/*
 * Passes favorites library changes to each subscriber in turn. A handler that throws is logged as
 * a warning, and the remaining handlers still run; the exception never reaches the publisher.
 */
using PelvaZo.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelvaZo.Services.Playlists;

public sealed class FavoritesLibraryChangeNotifier : IFavoritesLibraryChangeNotifier
{
    private readonly ILogger<FavoritesLibraryChangeNotifier> _logger;

    public FavoritesLibraryChangeNotifier(ILogger<FavoritesLibraryChangeNotifier>? logger = null) =>
        _logger = logger ?? NullLogger<FavoritesLibraryChangeNotifier>.Instance;

    public event EventHandler<FavoritesLibraryChange>? Changed;

    public void Publish(
        FavoritesLibraryChangeKind kind,
        IReadOnlyCollection<int>? trackIds = null)
    {
        // Reads the event once into a local, so an unsubscribe made meanwhile cannot null it
        // between the check and the loop.
        var handlers = Changed;
        if (handlers is null)
            return;

        // Removes duplicate track ids, so [3, 3, 5] becomes [3, 5]. A null id list stays null
        // rather than becoming empty.
        var change = new FavoritesLibraryChange(
            kind,
            trackIds is null ? null : Array.AsReadOnly(trackIds.Distinct().ToArray()));
        foreach (EventHandler<FavoritesLibraryChange> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, change);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Favorites change observer failed after library commit");
            }
        }
    }
}
