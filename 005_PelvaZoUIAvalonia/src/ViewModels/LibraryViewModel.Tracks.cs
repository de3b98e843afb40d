/*
 * Adds to LibraryViewModel the filling of the artist and album grids, plus playing, rating and
 * auto-playing tracks. Filling a grid clears it, adds a card for each summary, and starts artwork
 * resolution without awaiting it, so cards appear first and artwork arrives later. Play actions
 * refresh the queue view afterwards through RefreshQueueIfVisibleAsync, which reloads the queue
 * view model.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Win32;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Domain.Enums;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;
using PelvaZo.Data;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, PelvaZo.Presentation.Services.ILibraryFollowSurface
{
    // =========================================================================
    // SWITCH VIEW DATA LOADERS — grid/tree browse modes
    // =========================================================================

    protected override void ShowArtists(IReadOnlyList<ArtistSummary> artists)
    {
        // Cleared first, so a reload replaces the cards instead of appending to them.
        ArtistGrid.Artists.Clear();
        foreach (var artist in artists)
        {
            var card = new ArtistCardViewModel
            {
                Name = artist.Name,
                AlbumCount = artist.AlbumCount,
                TrackCount = artist.TrackCount,
                SemanticMatchReason = artist.SemanticMatchReason ?? string.Empty
            };
            ArtistGrid.Artists.Add(card);
            // The discarded task lets the grid fill without waiting for each artist's artwork
            // lookup.
            _ = ResolveArtistArtworkAsync(card, artist.SampleFilePath, artist.Name);
        }
    }

    protected override void ShowAlbums(IReadOnlyList<AlbumSummary> albums)
    {
        AlbumGrid.Albums.Clear();
        foreach (var album in albums)
        {
            var card = new AlbumCardViewModel(album);
            AlbumGrid.Albums.Add(card);
            // As with artists, album artwork is resolved in the background and later sets the
            // card's ArtworkPath.
            _ = ResolveAlbumArtworkAsync(card, album.SampleFilePath);
        }
    }

    /// <summary>
    /// Maps the base's album-artist filter onto the album grid's FilterArtist, the same value the
    /// artist drill-down sets.
    /// </summary>
    protected override string? AlbumFilterArtist { get => AlbumGrid.FilterArtist; set => AlbumGrid.FilterArtist = value; }

    // =========================================================================
    // LIBRARY COMMANDS
    // =========================================================================

    // =========================================================================
    // CONTEXT-MENU PLAY VARIANTS (target right-clicked track, fall back to selection)
    // =========================================================================

    public async Task PlayNowSelectedTracksAsync()
    {
        var ids = GetSelectedTrackIds();
        // With nothing selected, nothing plays and the queue isn't refreshed.
        if (ids.Count == 0) return;
        await _playback.PlayNowFromLibraryAsync(ids);
        await RefreshQueueIfVisibleAsync();
    }

    // =========================================================================
    // QUEUE COMMANDS
    // =========================================================================

    /// <summary>Raised when the user chooses "Show in Library".</summary>
    public event Action<int>? ShowInLibraryRequested;

    /// <summary>Called by the context menu to navigate to a track in the library.</summary>
    public void RequestShowInLibrary(int trackId) => ShowInLibraryRequested?.Invoke(trackId);

    private async Task AutoPlayIfEmptyQueueAsync()
    {
        // Playback that is already running is never interrupted.
        if (_playback.IsPlaying) return;
        var (_, items) = await _queueService.GetActiveQueueAsync();
        // Only an active queue of exactly one item counts, e.g. a track just added to an empty
        // queue; with two or more items, nothing starts.
        if (items.Count != 1) return;
        var first = items.FirstOrDefault();
        if (first?.Track is null) return;
        var vm = new TrackViewModel(first.Track);
        // The queue item's id is passed with the row, then the queue view is refreshed.
        await _playback.PlayFromQueueAsync(first.Id, vm);
        await RefreshQueueIfVisibleAsync();
    }

    // =========================================================================
    // FAVORITE COMMANDS
    // =========================================================================

    // =========================================================================
    // CONTEXT-MENU ACTIONS
    // =========================================================================

    /// <summary>Set rating for one or more tracks. Pass null for halfStars to clear.</summary>
    public async Task SetRatingForTracksAsync(IReadOnlyList<int> trackIds, int? halfStars)
    {
        // Ratings are set one track at a time, in order. A failure stops the loop, leaving the
        // earlier tracks already changed; e.g. halfStars 7 is three and a half stars, and null
        // clears the rating.
        foreach (var id in trackIds)
            await _trackRatingService.SetRatingAsync(id, halfStars);
    }

}
