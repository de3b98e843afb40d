/*
 * Pairs Publish, which takes a change kind and optional track ids, with a Changed event that
 * carries a FavoritesLibraryChange.
 */
namespace PelvaZo.Domain.Interfaces;

public interface IFavoritesLibraryChangeNotifier
{
    event EventHandler<FavoritesLibraryChange>? Changed;

    void Publish(FavoritesLibraryChangeKind kind, IReadOnlyCollection<int>? trackIds = null);
}
