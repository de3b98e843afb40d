/*
 * Implements the surface through which a LibraryFollowController, built with this view model,
 * keeps the playing track visible. StartLibraryFollow creates the controller and subscribes to
 * playback and follow-settings changes. Each such change posts a follow request to the UI
 * dispatcher. StopLibraryFollow undoes both steps and removes any temporary row. Through the
 * explicit interface members the controller can check whether a track is listed and load that
 * track. It can also reset search, filters, facets and drill-downs and reload the track list.
 * Finally it can insert the track as a temporary top row and raise a scroll request for the view.
 */
using System.ComponentModel;
using Avalonia.Collections;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LibraryViewModel
{
    // ── Library follow (ILibraryFollowSurface) ─────────────────────

    public event Action<int>? ScrollPlayingTrackRequested;

    public void StartLibraryFollow()
    {
        // Repeat calls do nothing, so the handlers are never subscribed twice and the existing
        // controller is kept.
        if (_libraryFollowController is not null) return;

        _libraryFollowController = new LibraryFollowController(this);
        _playback.PropertyChanged += FollowPlaybackChanged;
        LibraryFollowSettingsChanged += FollowSettingsChanged;
    }

    public void StopLibraryFollow()
    {
        // Stopping is harmless without a prior start. Removing an unsubscribed handler does
        // nothing, and the null-conditional skips the dispose. Once the controller is null, follow
        // requests resolve to a completed task.
        _playback.PropertyChanged -= FollowPlaybackChanged;
        LibraryFollowSettingsChanged -= FollowSettingsChanged;
        _libraryFollowController?.Dispose();
        _libraryFollowController = null;
        RemoveTemporaryTrack();
    }

    public override Task RequestLibraryFollowAsync(bool listReloaded = false)
        => _libraryFollowController?.RequestAsync(listReloaded) ?? Task.CompletedTask;

    private void FollowPlaybackChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the playing track or of the playback destination starts a follow pass.
        // All other playback property changes are ignored.
        if (e.PropertyName is nameof(PlaybackControlsViewModel.CurrentPlayingTrackId)
            or nameof(PlaybackControlsViewModel.SelectedPlaybackDestination))
            DispatchFollowRequest();
    }

    private void FollowSettingsChanged(object? sender, EventArgs e)
        => DispatchFollowRequest();

    /// <summary>
    /// The request's task is discarded, so whatever raised the event is never blocked by a follow
    /// pass.
    /// </summary>
    private void DispatchFollowRequest()
        => _uiDispatcher.InvokeAsync(() => { RequestLibraryFollowAsync(); });

    int? ILibraryFollowSurface.CurrentTrackId => _playback.CurrentPlayingTrackId;
    bool ILibraryFollowSurface.FollowEnabled => TrackActiveSongInLibrary;
    bool ILibraryFollowSurface.AlwaysReveal => AlwaysRevealPlayingSongInLibrary;
    /// <summary>
    /// A track counts as visible only in the tracks or album-detail view, and only when it is
    /// already in the loaded Tracks list.
    /// </summary>
    bool ILibraryFollowSurface.IsTrackVisible(int id)
        => (IsTracksView || IsAlbumDetailView) && Tracks.Any(t => t.Id == id);

    void ILibraryFollowSurface.RemoveTemporaryTrackExcept(int? id)
    {
        // The temporary row is kept only if it belongs to the given id. A null id removes any
        // temporary row that is present.
        if (_temporaryPlayingTrack?.Id != id)
            RemoveTemporaryTrack();
    }

    protected override void RemoveTemporaryTrack()
    {
        if (_temporaryPlayingTrack != null)
            Tracks.Remove(_temporaryPlayingTrack);
        _temporaryPlayingTrack = null;
        TemporaryPlayingTrackNotice = string.Empty;
    }

    Task<Track?> ILibraryFollowSurface.FindTrackAsync(int id, CancellationToken ct)
        => _browseService.GetTrackWithFullDetailsAsync(id, ct);

    async Task ILibraryFollowSurface.RevealLibraryAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A reset is needed when an earlier reload did not complete, because the flag is still
        // set. It is also needed when the view is not the tracks view, or when any search, filter,
        // non-empty facet filter or drill value is active.
        var needsReset = _libraryFollowReloadRequired || !IsTracksView
            || !string.IsNullOrWhiteSpace(SearchText) || Filter.HasActiveFilters
            || _facetFilter is not null && !_facetFilter.IsEmpty
            || DrillArtist is not null || DrillAlbum is not null || DrillGenre is not null;
        if (needsReset)
        {
            // The flag is cleared only after a successful load. A cancelled or failed reload
            // therefore forces a full reset on the next reveal.
            _libraryFollowReloadRequired = true;
            // The flag stays true while the clears run and is reset in finally even if one of them
            // throws.
            _resettingForLibraryFollow = true;
            try
            {
                _searchDebounce?.Cancel();
                SearchText = string.Empty;
                Filter.ClearAllCommand.Execute(null);
                FacetSidebar.ClearAllCommand.Execute(null);
                _facetFilter = null;
                DrillArtist = null;
                DrillAlbum = null;
                DrillGenre = null;
                AlbumGrid.FilterArtist = null;
                // A tracks entry is pushed onto the history and the forward stack is emptied. Back
                // then returns to the previous view, and Forward has nowhere to go.
                PushNavigationEntry(new NavigationEntry(
                    LibraryViewMode.Tracks, null, ViewModeName(LibraryViewMode.Tracks)));
                _forwardStack.Clear();
                UpdateNavState();
                ActiveViewMode = LibraryViewMode.Tracks;
                BreadcrumbText = ViewModeName(LibraryViewMode.Tracks);
            }
            finally { _resettingForLibraryFollow = false; }

            // A false result means the view changed during the load. It is raised as a
            // cancellation, so the pass ends the same way as when the token is cancelled.
            var loaded = await LoadTracksForFollowAsync(ct);
            ct.ThrowIfCancellationRequested();
            if (!loaded)
                throw new OperationCanceledException("Library view changed during reveal.");
            _libraryFollowReloadRequired = false;
        }
    }

    void ILibraryFollowSurface.AddTemporaryTrack(Track track)
    {
        // At most one temporary row exists at a time. A track that is already listed gets no
        // temporary row.
        RemoveTemporaryTrack();
        if (Tracks.Any(t => t.Id == track.Id))
            return;
        _temporaryPlayingTrack = new TrackViewModel(track);
        // The row is inserted at index 0, so it appears at the top of the list. The now-playing
        // highlight is then refreshed to include it.
        Tracks.Insert(0, _temporaryPlayingTrack);
        UpdateNowPlayingHighlight();
        TemporaryPlayingTrackNotice =
            $"Now playing outside display limit: {track.Title}";
    }

    /// <summary>
    /// The scroll itself is left to whoever subscribes to the event. With no subscriber nothing
    /// happens.
    /// </summary>
    void ILibraryFollowSurface.ScrollToTrack(int id)
        => ScrollPlayingTrackRequested?.Invoke(id);

    /// <summary>
    /// Follow failures appear only in the status line.
    /// </summary>
    void ILibraryFollowSurface.ReportFollowFailure(string message)
        => StatusMessage = message;
}
