using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>A selectable artist-name row in the album-grouping conflict prompt.</summary>
public sealed partial class ArtistNameVariantRow : ObservableObject
{
    /// <summary>Creates a selectable artist-name row from a detected variant.</summary>
    public ArtistNameVariantRow(ArtistNameVariant variant)
    {
        // The three values are copied once at construction and exposed as get-only properties, so
        // changes to the variant afterwards never reach this row or its Counts line; rebuild the
        // row to refresh them.
        Name = variant.Name;
        TrackCount = variant.TrackCount;
        AlbumArtistCount = variant.AlbumArtistCount;
    }

    /// <summary>The artist name this row represents.</summary>
    public string Name { get; }

    /// <summary>Tracks of the album whose artist is this name.</summary>
    public int TrackCount { get; }

    /// <summary>Tracks of the album whose album artist is this name.</summary>
    public int AlbumArtistCount { get; }

    /// <summary>"Artist: N tracks · Album Artist: M" display line.</summary>
    public string Counts => $"Artist: {TrackCount} tracks · Album Artist: {AlbumArtistCount}";

    /// <summary>True when this name should be applied to the album's tracks.</summary>
    [ObservableProperty]
    private bool _isIncluded;
}
