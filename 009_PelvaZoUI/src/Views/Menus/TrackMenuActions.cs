/*
 * Turns track rows into the selection and context values the shared context-menu model works with,
 * and runs the menu actions common to the playlist and library-sidebar menus.
 * TryExecuteCommonAsync stores the rows' ids on the library as its context tracks, then sends the
 * chosen action to a library command or method. Several of those commands are given no ids of
 * their own. An empty row list, or an action without a case here, returns false so the caller can
 * deal with it.
 */
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Menus;

/// <summary>
/// One menu row holds a track id, its favourite flag, its rating and its file path. It also carries
/// the view model when the caller has one, which single-track Play Now and Enrich pass on directly.
/// </summary>
public sealed record TrackMenuRow(
    int TrackId,
    bool IsFavorite,
    int? Rating,
    string FilePath,
    TrackViewModel? Track = null);

public static class TrackMenuActions
{
    /// <summary>
    /// Only the id, favourite flag and rating go into the selection; the path and view model stay
    /// on the row.
    /// </summary>
    public static TrackMenuSelection ToSelection(IReadOnlyList<TrackMenuRow> rows) =>
        TrackMenuSelection.From(rows.Select(r => (r.TrackId, r.IsFavorite, r.Rating)));

    public static TrackMenuContext ToContext(
        MainWindowViewModel vm,
        bool canReorder = false,
        bool belongsToPlaylist = false,
        bool isInLibraryView = false) =>
        new(vm.WritesEnabled, vm.IsLocalMode, canReorder, belongsToPlaylist, isInLibraryView);

    /// Actions shared by the playlist and library-sidebar menus.
    public static async Task<bool> TryExecuteCommonAsync(
        MainWindowViewModel vm,
        TrackMenuAction action,
        int? ratingValue,
        IReadOnlyList<TrackMenuRow> rows)
    {
        // Returns before any context ids are set, so the library state is left untouched.
        if (rows.Count == 0)
            return false;

        var library = vm.Library;
        var ids = rows.Select(r => r.TrackId).ToList();
        // This is null when two or more rows are given, so Reveal, Details and Show in Library
        // then do nothing but still report true.
        var single = rows.Count == 1 ? rows[0] : null;

        // Set before the switch because the commands called with null or with no arguments get no
        // ids any other way.
        library.SetContextTrackIds(ids, ToSelection(rows).AllFavorite);

        switch (action)
        {
            case TrackMenuAction.PlayNow:
                if (single?.Track is { } track)
                    await library.PlayNowTrackCommand.ExecuteAsync(track);
                else
                    await library.PlayNowSelectedTracksAsync();
                return true;
            case TrackMenuAction.PlayNext:
                await library.PlayNextSelectedTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.AddToQueue:
                await library.QueueSelectedTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.ToggleFavorite:
                await library.ToggleSelectedFavoritesAsync();
                return true;
            case TrackMenuAction.SetRating:
                await library.SetRatingForTracksAsync(ids, ratingValue);
                return true;
            case TrackMenuAction.Enrich:
                if (single?.Track is { } one)
                    await library.EnrichSelectedTrackCommand.ExecuteAsync(one);
                else
                    await library.EnrichSelectedTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.ReEnrich:
                await library.ReEnrichContextTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.Reveal:
                if (single is not null)
                    library.RevealPathInFolder(single.FilePath);
                return true;
            case TrackMenuAction.Details:
                if (single is not null)
                    library.ViewTrackDetailsById(single.TrackId);
                return true;
            case TrackMenuAction.ShowInLibrary:
                if (single is not null)
                {
                    // Close any open details dialogs first so the library view
                    // is actually visible behind them when we switch to it.
                    var id = single.TrackId;
                    DetailsDialogStack.CloseAllThen(() => library.RequestShowInLibrary(id));
                }
                return true;
            case TrackMenuAction.RemoveFromLibrary:
                await library.RemoveSelectedTracksCommand.ExecuteAsync(null);
                return true;
            // Unlisted actions are left to the caller, even though context ids have already been
            // set.
            default:
                return false;
        }
    }

    /// <summary>
    /// Keeps the view model on the row so single-track actions can hand it to commands that take a
    /// track.
    /// </summary>
    public static TrackMenuRow ToRow(TrackViewModel track) =>
        new(track.Id, track.IsFavorite, track.UserRating, track.FilePath, track);
}
