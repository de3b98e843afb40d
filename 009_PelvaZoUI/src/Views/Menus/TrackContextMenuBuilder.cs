/*
 * Populate clears the menu and fills it again from the rows whose IsVisible is set, in their
 * order: a separator, an add-to-playlist submenu that is filled only when opened, a submenu of
 * child action items, or a single item that runs the handler with no rating. Any extra controls
 * are appended after the rows. Every click handler marks its event handled and runs its work
 * through RunAsync, which catches and drops any exception from the action.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Presentation.ContextMenus;

namespace PelvaZo.UI.Views.Menus;

/// <summary>
/// Turns the rows of <see cref="TrackContextMenuModel"/> into WPF menu items.
/// </summary>
public static class TrackContextMenuBuilder
{
    /// <summary>Runs a menu action; the rating is set only for the rating entries.</summary>
    public delegate Task ActionHandler(TrackMenuAction action, int? rating);

    public static void Populate(
        ContextMenu menu,
        IReadOnlyList<TrackMenuItemState> rows,
        IReadOnlyList<int> trackIds,
        ActionHandler execute,
        IEnumerable<Control>? extras,
        Func<Task> onPlaylistCreated)
    {
        // Clearing first makes each call replace the earlier items, so the same menu can be
        // rebuilt for every right-click.
        menu.Items.Clear();
        foreach (var row in rows.Where(r => r.IsVisible))
        {
            if (row.Action == TrackMenuAction.Separator)
            {
                menu.Items.Add(new Separator());
                continue;
            }

            var item = new MenuItem { Header = row.Header, IsEnabled = row.IsEnabled, Tag = row.Action };
            // The add-to-playlist row ignores its Children and gets its items from
            // AddPlaylistItems; other rows with children become submenus; the rest pass a null
            // rating.
            if (row.Action == TrackMenuAction.AddToPlaylist)
                AddPlaylistItems(item, trackIds, onPlaylistCreated);
            else if (row.Children.Count > 0)
                foreach (var child in row.Children)
                    item.Items.Add(ActionItem(child, execute));
            else
                item.Click += async (_, e) => { e.Handled = true; await RunAsync(() => execute(row.Action, null)); };
            menu.Items.Add(item);
        }

        // A null extras list adds nothing.
        foreach (var extra in extras ?? [])
            menu.Items.Add(extra);
    }

    /// <summary>
    /// Only entries that carry a rating value are checkable, so IsChecked shows a mark just on
    /// rating entries; the click passes that rating value on.
    /// </summary>
    private static MenuItem ActionItem(TrackMenuItemState state, ActionHandler execute)
    {
        var item = new MenuItem
        {
            Header = state.Header,
            IsEnabled = state.IsEnabled,
            IsCheckable = state.RatingValue is not null,
            IsChecked = state.IsChecked,
        };
        item.Click += async (_, e) => { e.Handled = true; await RunAsync(() => execute(state.Action, state.RatingValue)); };
        return item;
    }

    /// <summary>
    /// "New Playlist…" and the manual playlists; the list is read when the submenu opens.
    /// </summary>
    private static void AddPlaylistItems(MenuItem parent, IReadOnlyList<int> trackIds, Func<Task> onPlaylistCreated)
    {
        // The ids are copied now, and each later click in this menu uses this copy.
        var ids = trackIds.ToList();
        var workflow = (Application.Current as App)?.Services.GetService<PlaylistAddWorkflow>();
        // A placeholder child makes the item a submenu, so SubmenuOpened fires.
        parent.Items.Add(new MenuItem { Header = "Loading…", IsEnabled = false });
        // Without a workflow, or on a disabled item, only the disabled placeholder stays.
        if (workflow is null || !parent.IsEnabled)
            return;

        parent.SubmenuOpened += async (_, e) =>
        {
            // SubmenuOpened is routed, so openings of nested submenus are ignored here.
            if (!ReferenceEquals(e.OriginalSource, parent)) return;
            // Clearing drops the placeholder and any earlier items, so each opening reads the
            // playlists anew.
            parent.Items.Clear();
            var create = new MenuItem { Header = "New Playlist…" };
            create.Click += async (_, args) =>
            {
                args.Handled = true;
                await RunAsync(async () =>
                {
                    var owner = Window.GetWindow(parent) ?? Application.Current.MainWindow;
                    // The prompt yields the entered name, or null when the dialog is cancelled;
                    // onPlaylistCreated runs only when some tracks were added.
                    var added = await workflow.AddToNewAsync(() =>
                    {
                        var dialog = new InputDialog("New Playlist", "Enter playlist name:") { Owner = owner };
                        return Task.FromResult(dialog.ShowDialog() == true ? dialog.InputText : null);
                    }, ids);
                    if (added > 0)
                        await onPlaylistCreated();
                });
            };
            parent.Items.Add(create);
            parent.Items.Add(new Separator());
            foreach (var (id, name) in await workflow.GetPlaylistsForMenuAsync())
            {
                var playlistId = id;
                var entry = new MenuItem { Header = name };
                entry.Click += async (_, args) => { args.Handled = true; await RunAsync(() => workflow.AddToExistingAsync(playlistId, ids)); };
                parent.Items.Add(entry);
            }
        };
    }

    /// <summary>A failing action must not escape an async click handler.</summary>
    private static async Task RunAsync(Func<Task> work)
    {
        try { await work(); }
        catch (Exception) { }
    }
}
