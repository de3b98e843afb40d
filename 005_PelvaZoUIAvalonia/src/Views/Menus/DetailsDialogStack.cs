using Avalonia;
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Menus;

/// <summary>Closes Album / Artist / Track detail windows (all container types).</summary>
internal static class DetailsDialogStack
{
    /// <summary>
    /// Only these three dialog types are closed; other owned windows such as the new-playlist
    /// prompt are left open.
    /// </summary>
    private static bool IsDetailsDialog(Window w) =>
        w is TrackDetailsDialog or AlbumDetailsDialog or ArtistDetailsDialog;

    /// <summary>
    /// Counts owner links up to a root window, so a dialog opened from another dialog ranks deeper
    /// than the one that spawned it.
    /// </summary>
    private static int Depth(Window w)
    {
        var n = 0;
        var o = w.Owner as Window;
        while (o is not null)
        {
            n++;
            o = o.Owner as Window;
        }

        return n;
    }

    /// <summary>Deepest detail dialogs first — seed windows last.</summary>
    public static bool CloseAll()
    {
        if (Application.Current?.ApplicationLifetime
            is not global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            return false;

        // Ordering by depth closes children before their owners, so no window is closed while it
        // still owns an open detail dialog.
        var dialogs = desktop.Windows
            .Where(IsDetailsDialog)
            .OrderByDescending(Depth)
            .ToList();
        if (dialogs.Count == 0)
            return false;

        foreach (var w in dialogs)
            w.Close();

        return true;
    }

    /// <summary>
    /// Closes the full dialog stack, then runs <paramref name="navigate"/> on the UI thread.
    /// </summary>
    public static async Task CloseAllThenAsync(Func<Task> navigate)
    {
        // With nothing to close, navigation runs straight away instead of waiting on the
        // dispatcher.
        if (!CloseAll())
        {
            await navigate();
            return;
        }

        // Background priority queues navigation after the pending close work, so the main window
        // is acted on once the dialogs are gone.
        await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            navigate,
            global::Avalonia.Threading.DispatcherPriority.Background);
    }
}
