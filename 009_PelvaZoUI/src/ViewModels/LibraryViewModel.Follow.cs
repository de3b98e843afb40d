using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// Following the playing track in the library: what <see cref="LibraryFollowController"/> asks of
/// the library view, and the temporary row that shows a playing track the list would leave out.
/// </summary>
public partial class LibraryViewModel
{
    private LibraryFollowController? _libraryFollow;
    private TrackViewModel? _temporaryPlayingTrack;

    /// <summary>Asks the view to bring the row of the given track id into view.</summary>
    public event Action<int>? ScrollPlayingTrackRequested;

    /// <summary>Follows the playing track when it changes.</summary>
    public override Task RequestLibraryFollowAsync(bool listReloaded = false) =>
        (_libraryFollow ??= new LibraryFollowController(this)).RequestAsync(listReloaded);

    /// <summary>
    /// "Show in Library": the tracks view with the track selected and in view; when the tracks view
    /// is not shown or does not hold it, the reset that following the playing track uses comes first.
    /// </summary>
    public async Task ShowTrackInLibraryAsync(int trackId)
    {
        ILibraryFollowSurface surface = this;
        if (ActiveViewMode != LibraryViewMode.Tracks || !surface.IsTrackVisible(trackId))
            await surface.RevealLibraryAsync(CancellationToken.None);
        if (Tracks.FirstOrDefault(t => t.Id == trackId) is { } track)
        {
            SelectedTrack = track;
            ScrollPlayingTrackRequested?.Invoke(trackId);
        }
    }

    int? ILibraryFollowSurface.CurrentTrackId => _playback.CurrentPlayingTrackId;
    bool ILibraryFollowSurface.FollowEnabled => TrackActiveSongInLibrary;
    bool ILibraryFollowSurface.AlwaysReveal => AlwaysRevealPlayingSongInLibrary;

    /// <summary>Track rows show in the tracks view and in an album's tracks.</summary>
    bool ILibraryFollowSurface.IsTrackVisible(int trackId) =>
        (ActiveViewMode == LibraryViewMode.Tracks || DrillAlbum is not null) && Tracks.Any(t => t.Id == trackId);

    void ILibraryFollowSurface.RemoveTemporaryTrackExcept(int? trackId)
    {
        if (_temporaryPlayingTrack?.Id != trackId)
            RemoveTemporaryTrack();
    }

    protected override void RemoveTemporaryTrack()
    {
        if (_temporaryPlayingTrack is not null)
            Tracks.Remove(_temporaryPlayingTrack);
        _temporaryPlayingTrack = null;
    }

    Task<Track?> ILibraryFollowSurface.FindTrackAsync(int trackId, CancellationToken cancellationToken) =>
        _browseService.GetTrackWithFullDetailsAsync(trackId, cancellationToken);

    /// <summary>Clears the search, filters and drill-downs and shows the full tracks view.</summary>
    async Task ILibraryFollowSurface.RevealLibraryAsync(CancellationToken cancellationToken)
    {
        _resettingForLibraryFollow = true;
        try
        {
            _searchDebounce?.Cancel();
            SearchText = string.Empty;
            Filter.ClearAllCommand.Execute(null);
            _facetFilter = null;
        }
        finally { _resettingForLibraryFollow = false; }

        await NavigateToViewAsync(LibraryViewMode.Tracks);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>The playing track goes on top of the list when the list does not hold it.</summary>
    void ILibraryFollowSurface.AddTemporaryTrack(Track track)
    {
        RemoveTemporaryTrack();
        if (Tracks.Any(t => t.Id == track.Id))
            return;
        _temporaryPlayingTrack = new TrackViewModel(track) { IsPlaying = true };
        Tracks.Insert(0, _temporaryPlayingTrack);
    }

    void ILibraryFollowSurface.ScrollToTrack(int trackId) => ScrollPlayingTrackRequested?.Invoke(trackId);

    void ILibraryFollowSurface.ReportFollowFailure(string message) => StatusMessage = message;
}
