namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// What changed in the library that can alter the Favorites playlist or its export.
/// </summary>
public enum FavoritesLibraryChangeKind
{
    MetadataChanged
}
