/*
 * Turns the item states from TrackContextMenuModel.Build into Avalonia menu controls and routes
 * clicks back to caller-supplied callbacks. Plain actions call execute directly. Rate gets a
 * radio-style submenu that passes the chosen value, and AddToPlaylist gets a submenu whose
 * playlist entries load in the background after the menu is shown. Every click goes through
 * RunSafeAsync, so a failing callback ends quietly inside its event handler. TryExecuteCommonAsync
 * maps actions onto Library commands that act on the Library's context track ids, so callers set
 * those ids before invoking it.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.UI.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.Avalonia.Views.Menus;

/// <summary>
/// Builds Avalonia context menus from <see cref="TrackContextMenuModel"/> — shared by Library and Details.
/// </summary>
internal static class TrackContextMenuBuilder
{
    public static void Populate(
        ContextMenu menu,
        TrackMenuSelection selection,
        TrackMenuSurface surface,
        TrackMenuContext context,
        Func<TrackMenuAction, int?, Task> execute,
        Func<Task<IReadOnlyList<(int Id, string Name)>>> loadPlaylists,
        Func<int?, Task> addToPlaylist)
    {
        // The model decides order, labels and enabled state; this method only maps each entry to a
        // control.
        var items = TrackContextMenuModel.Build(selection, surface, context);
        var menuItems = new List<Control>(items.Count);

        foreach (var item in items)
        {
            if (item.Action == TrackMenuAction.Separator)
            {
                menuItems.Add(new Separator());
                continue;
            }

            var mi = new MenuItem
            {
                Header = item.Header,
                IsEnabled = item.IsEnabled,
                Tag = item.Action,
            };

            // Actions with submenus get their children here and no click handler of their own;
            // only leaf items invoke execute, with a null rating.
            switch (item.Action)
            {
                case TrackMenuAction.Rate:
                    mi.ItemsSource = BuildRatingItems(item, execute);
                    break;
                case TrackMenuAction.AddToPlaylist:
                    BuildAddToPlaylistSubmenu(mi, loadPlaylists, addToPlaylist);
                    break;
                default:
                    var action = item.Action;
                    mi.Click += async (_, e) =>
                    {
                        e.Handled = true;
                        await RunSafeAsync(() => execute(action, null), action);
                    };
                    break;
            }

            menuItems.Add(mi);
        }

        // Assigning a new list replaces whatever the menu held from a previous opening.
        menu.ItemsSource = menuItems;
    }

    private static List<Control> BuildRatingItems(
        TrackMenuItemState rate,
        Func<TrackMenuAction, int?, Task> execute)
    {
        var children = new List<Control>(rate.Children.Count + 1);

        foreach (var r in rate.Children)
        {
            // Each entry without a rating value is preceded by a separator; below, such entries
            // get no radio toggle and pass null as the rating.
            if (r.RatingValue is null)
                children.Add(new Separator());

            var value = r.RatingValue;
            var mi = new MenuItem
            {
                Header = r.Header,
                IsEnabled = r.IsEnabled,
                Tag = r.Action,
                ToggleType = value is null ? MenuItemToggleType.None : MenuItemToggleType.Radio,
                IsChecked = r.IsChecked,
            };
            mi.Click += async (_, e) =>
            {
                e.Handled = true;
                await RunSafeAsync(() => execute(TrackMenuAction.Rate, value), TrackMenuAction.Rate);
            };
            children.Add(mi);
        }

        return children;
    }

    private static void BuildAddToPlaylistSubmenu(
        MenuItem parent,
        Func<Task<IReadOnlyList<(int Id, string Name)>>> loadPlaylists,
        Func<int?, Task> addToPlaylist)
    {
        // New Playlist mirrors the parent's enabled state and is always the first child, via
        // StaticItems.
        var newPlaylist = new MenuItem
        {
            Header = "New Playlist…",
            IsEnabled = parent.IsEnabled,
        };
        newPlaylist.Click += async (_, e) =>
        {
            e.Handled = true;
            await RunSafeAsync(() => addToPlaylist(null), TrackMenuAction.AddToPlaylist);
        };

        var loading = new MenuItem { Header = "Loading…", IsEnabled = false };
        // The placeholder shows at once, so the submenu is never empty while playlists load.
        parent.ItemsSource = StaticItems([loading]);

        // A disabled parent never loads playlists and keeps the disabled placeholder.
        if (!parent.IsEnabled)
            return;

        // Not awaited: Populate returns and the menu opens while the list loads, then ItemsSource
        // is swapped when loading completes.
        _ = LoadSubmenuAsync();

        async Task LoadSubmenuAsync()
        {
            try
            {
                var playlists = await loadPlaylists();
                var items = new List<Control>();
                foreach (var (id, name) in playlists)
                {
                    var mi = new MenuItem { Header = name };
                    mi.Click += async (_, e) =>
                    {
                        e.Handled = true;
                        var pid = id;
                        await RunSafeAsync(() => addToPlaylist(pid), TrackMenuAction.AddToPlaylist);
                    };
                    items.Add(mi);
                }

                // With zero playlists the submenu reads New Playlist, a separator, then a disabled
                // "(no playlists)" entry.
                if (items.Count == 0)
                    items.Add(new MenuItem { Header = "(no playlists)", IsEnabled = false });

                parent.ItemsSource = StaticItems(items);
            }
            catch
            {
                // Any load failure still leaves New Playlist usable, with "(unavailable)" below
                // it.
                parent.ItemsSource = StaticItems(
                    [new MenuItem { Header = "(unavailable)", IsEnabled = false }]);
            }
        }

        List<Control> StaticItems(IEnumerable<Control> tail)
        {
            // Builds a fresh list on each call, so every ItemsSource assignment starts with New
            // Playlist and a separator.
            var list = new List<Control> { newPlaylist, new Separator() };
            list.AddRange(tail);
            return list;
        }
    }

    /// <summary>
    /// Awaits the callback and discards any exception, so a failing action does not escape the
    /// async click handler that awaited it.
    /// </summary>
    private static async Task RunSafeAsync(Func<Task> work, TrackMenuAction action)
    {
        try
        {
            await work();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The three layout flags default to false, which is what callers that omit them, such as the
    /// details grid, get.
    /// </summary>
    public static TrackMenuContext CreateContext(
        MainWindowViewModel vm,
        bool canReorder = false,
        bool belongsToPlaylist = false,
        bool isInLibraryView = false) =>
        new(vm.WritesEnabled, vm.IsLocalMode, canReorder, belongsToPlaylist, isInLibraryView);

    public static Task<IReadOnlyList<(int Id, string Name)>> LoadPlaylistsAsync() =>
        App.Services!.GetRequiredService<PlaylistAddWorkflow>().GetPlaylistsForMenuAsync();

    public static Func<int?, Task> CreateAddToPlaylist(
        Control anchor,
        MainWindowViewModel vm,
        IReadOnlyList<int> trackIds)
    {
        // ToList copies the ids, so the closure keeps the selection as it was when the menu was
        // built.
        var ids = trackIds.ToList();
        return async playlistId =>
        {
            var workflow = App.Services!.GetRequiredService<PlaylistAddWorkflow>();
            // A chosen playlist id adds the tracks straight away; null means the New Playlist
            // entry, which prompts for a name.
            if (playlistId is { } id)
            {
                await workflow.AddToExistingAsync(id, ids);
                return;
            }

            var owner = TopLevel.GetTopLevel(anchor) as Window;
            var count = await workflow.AddToNewAsync(async () =>
            {
                // Without an owning window no dialog is shown, and the prompt yields null to the
                // workflow.
                if (owner is null)
                    return null;
                var dialog = new TextInputDialog("New Playlist", "Enter playlist name:");
                return await dialog.ShowDialog<string?>(owner);
            }, ids);
            // The playlist list is reloaded only when the workflow reports more than zero tracks
            // added.
            if (count > 0)
                await vm.Playlists.LoadCommand.ExecuteAsync(null);
        };
    }

    private static async Task ShowInLibraryAsync(Control anchor, int trackId)
    {
        // Falls back to the desktop main window when the anchor sits in another top level, such as
        // a details dialog.
        var main = TopLevel.GetTopLevel(anchor) as MainWindow
            ?? (Application.Current?.ApplicationLifetime
                as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
        if (main is null)
            return;

        // If any detail dialogs are open they close first, deepest first, and navigation then runs
        // on the UI thread at background priority.
        await DetailsDialogStack.CloseAllThenAsync(() => main.ShowTrackInLibraryAsync(trackId));
    }

    /// <summary>
    /// Executes shared track actions using Library view-model commands.
    /// Returns false when <paramref name="action"/> needs caller specifics (for example playlists).
    /// </summary>
    public static async Task<bool> TryExecuteCommonAsync(
        Control anchor,
        MainWindowViewModel vm,
        TrackMenuAction action,
        int? rating,
        int? singleTrackId,
        string? singleFilePath)
    {
        var library = vm.Library;

        // Every listed action returns true even when it does nothing; only actions not listed
        // here, such as AddToPlaylist, return false for the caller to handle.
        switch (action)
        {
            case TrackMenuAction.PlayNow:
                await library.PlayNowContextTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.PlayNext:
                await library.PlayNextContextTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.AddToQueue:
                await library.QueueContextTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.ToggleFavorite:
                await library.ToggleContextFavoritesCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.Rate:
                await library.SetContextRatingCommand.ExecuteAsync(rating);
                return true;
            case TrackMenuAction.Enrich:
                await library.EnrichContextTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.ReEnrich:
                // ReEnrich runs through the synchronous Execute and is not awaited.
                library.ReEnrichContextTracksCommand.Execute(null);
                return true;
            case TrackMenuAction.RemoveFromLibrary:
                await library.RemoveContextTracksCommand.ExecuteAsync(null);
                return true;
            case TrackMenuAction.Reveal:
                library.RevealFileInFolder(singleFilePath);
                return true;
            case TrackMenuAction.Details:
                // With several tracks selected, singleTrackId is null, so Details and
                // ShowInLibrary do nothing yet still report the action as handled.
                if (singleTrackId is { } detailId)
                    library.ViewTrackDetailsById(detailId);
                return true;
            case TrackMenuAction.ShowInLibrary:
                if (singleTrackId is { } libId)
                    await ShowInLibraryAsync(anchor, libId);
                return true;
            default:
                return false;
        }
    }
}
