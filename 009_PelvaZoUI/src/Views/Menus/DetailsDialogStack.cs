using System.Windows;
using System.Windows.Threading;

namespace PelvaZo.UI.Views.Menus;

/// <summary>Closes the open Album / Artist / Track details dialogs.</summary>
public static class DetailsDialogStack
{
    private static bool IsDetailsDialog(Window w) =>
        w is TrackDetailsDialog or AlbumDetailsDialog or ArtistDetailsDialog;

    /// <summary>Owner links up to a root window: a dialog opened from a dialog ranks deeper.</summary>
    private static int Depth(Window w)
    {
        var depth = 0;
        for (var owner = w.Owner; owner is not null; owner = owner.Owner)
            depth++;
        return depth;
    }

    /// <summary>
    /// Closes every details dialog, deepest first so no dialog is closed while it still owns one,
    /// then runs <paramref name="navigate"/> once the closing has been processed.
    /// </summary>
    public static void CloseAllThen(Action navigate)
    {
        var dialogs = Application.Current.Windows.OfType<Window>()
            .Where(IsDetailsDialog)
            .OrderByDescending(Depth)
            .ToList();
        if (dialogs.Count == 0)
        {
            navigate();
            return;
        }

        foreach (var dialog in dialogs)
            dialog.Close();
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, navigate);
    }
}
