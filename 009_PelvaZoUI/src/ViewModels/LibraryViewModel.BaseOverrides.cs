/*
 * Connects the generic library base class to this view model's own state. Each hook the base reads
 * or calls is answered by a property, grid or filter held here. Track rows are built either from a
 * plain track or from a search result, and artist and album summaries go straight into their
 * grids.
 */
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.Services.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.ViewModels;

public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, ILibraryFollowSurface
{
    protected override TrackViewModel CreateTrackViewModel(Track track) => new(track);
    /// <summary>
    /// Search results also carry the semantic-match flag, label and reason into the row, which a
    /// plain track cannot supply.
    /// </summary>
    protected override TrackViewModel CreateTrackViewModel(TrackSearchResult r) =>
        new(r.Track, r.IsSemanticMatch, r.SemanticMatchLabel, r.SemanticMatchReason);
    protected override string TrackSearchText => SearchText;
    protected override SortOption TrackSortOption => SortOption;
    protected override bool TrackSortDescending => SortDescending;
    protected override int TrackLimit => TrackDisplayLimit;
    protected override bool FacetSidebarShown => IsFacetSidebarVisible;
    protected override LibraryFilter BuildPrimaryFilter() => Filter.BuildFilter();
    /// <summary>
    /// Reads and writes go through SelectedTrack, so a selection change made by the base raises the
    /// same notification as one made by the view.
    /// </summary>
    protected override TrackViewModel? SelectedTrackRow { get => SelectedTrack; set => SelectedTrack = value; }
    protected override int? PlayingTrackId => _playback.CurrentPlayingTrackId;
    /// <summary>
    /// The base's parameterless hook forwards null to the overload defined elsewhere in this class.
    /// </summary>
    protected override void UpdateBackgroundEnrichmentStatus() => UpdateBackgroundEnrichmentStatus(null);
    protected override void ShowArtists(IReadOnlyList<ArtistSummary> artists) => ArtistGrid.Load(artists);
    protected override void ShowAlbums(IReadOnlyList<AlbumSummary> albums) => AlbumGrid.Load(albums);
    /// <summary>
    /// The album grid's artist filter is exposed both ways, so the base can narrow or clear it.
    /// </summary>
    protected override string? AlbumFilterArtist { get => AlbumGrid.FilterArtist; set => AlbumGrid.FilterArtist = value; }
    private enum TrackSetAction
    {
        PlayNow,
        PlayNext,
        Queue
    }

    /// <summary>Descending is the direction the label's arrow names.</summary>
    public record SortOptionItem(string Label, SortOption Value, bool Descending);
}
