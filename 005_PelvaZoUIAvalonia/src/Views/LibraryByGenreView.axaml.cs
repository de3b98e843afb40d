using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// The Library "By Genre" panel body — the genre tree plus a context menu whose three commands
/// (Play Now / Play Next / Add to Queue) run on the genre node that was right-clicked.
/// The target is captured at pointer-down time (right button) by walking the event Source up to its
/// <see cref="TreeViewItem"/> and reading its bound <see cref="GenreNode"/>; the items resolve their target
/// from that captured field, not from the TreeView's SelectedItem.
/// </summary>
public partial class LibraryByGenreView : UserControl
{
    // Target captured at pointer-down time (right button). Read by the three item Click handlers.
    // A right-click replaces the previous one.
    private GenreNode? _contextGenre;
    /// <summary>
    /// True only between a right-press and the posted restore; SelectionChanged ignores changes
    /// while it is set.
    /// </summary>
    private bool _suppressSelection;
    private object? _selectionBeforePress;

    // Set when the context menu opened for this press, so PointerReleased can skip the duplicate fallback open.
    private bool _menuOpenedForPress;

    public LibraryByGenreView()
    {
        InitializeComponent();
        // Tunnel routing sees the press before the TreeViewItem handles it, so the target and
        // prior selection are captured first.
        GenreTree.AddHandler(InputElement.PointerPressedEvent,
            GenreTree_PointerPressedTunnel, RoutingStrategies.Tunnel);
        GenreTree.AddHandler(InputElement.PointerReleasedEvent,
            GenreTree_PointerReleasedTunnel, RoutingStrategies.Tunnel);
    }

    // ---- DataContext ----

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    private void GenreTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection)
            return; // the selection reset after a right-press is not a new user selection.

        try
        {
            // Only GenreNode selections reach SelectGenre; a null selection after clearing is
            // ignored.
            if (sender is TreeView tv && tv.SelectedItem is GenreNode node && Vm is { } vm)
                vm.Library.GenreTree.SelectGenre(node);
        }
        catch (Exception)
        {
            // A selection change must never take the view down.
        }
    }

    private void GenreTree_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(GenreTree).Properties.IsRightButtonPressed)
            return;

        // Reset before any early-out — otherwise a reused view would keep its previous press's guard.
        _menuOpenedForPress = false;

        // Identify the right-clicked node by walking the down-event Source up to its TreeViewItem.
        var item = (e.Source as global::Avalonia.Visual)?.FindAncestorOfType<TreeViewItem>();
        // A press on empty space clears the target, so a later menu open is cancelled instead of
        // acting on an older node.
        _contextGenre = item?.DataContext as GenreNode;
        if (_contextGenre == null)
            return;

        // A right-press must not change the selection: remember what was selected and put it back afterwards.
        _selectionBeforePress = GenreTree.SelectedItem;
        _suppressSelection = true;
        // Posted at Background priority so it runs after the TreeView's own press handling has
        // moved the selection to the clicked item.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Only write when the restore is needed, so an unchanged selection raises no
                // SelectionChanged at all.
                if (GenreTree.SelectedItem != _selectionBeforePress)
                    GenreTree.SelectedItem = _selectionBeforePress;
            }
            finally
            {
                // This reset is restoring the user's selection, not expressing new intent.
                _suppressSelection = false;
            }
        }, global::Avalonia.Threading.DispatcherPriority.Background);
    }

    private void GenreTree_PointerReleasedTunnel(object? sender, PointerReleasedEventArgs e)
    {
        // Fallback open: a right-press whose menu did not open on its own gets one last chance here on release.
        if (e.InitialPressMouseButton != MouseButton.Right || _contextGenre == null)
            return;

        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Runs after the menu's own open attempt for this press, so it only opens when that
            // attempt never fired Opening.
            if (_menuOpenedForPress || GenreContextMenu.IsOpen || _contextGenre == null)
                return;
            GenreContextMenu.Open(GenreTree);
        }, global::Avalonia.Threading.DispatcherPriority.Background);
    }

    private void GenreContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        var vm = Vm;
        if (vm == null || _contextGenre == null)
        {
            // Cancelling here keeps the menu closed when there is no view model or no node under
            // the pointer.
            e.Cancel = true;
            return;
        }
        _menuOpenedForPress = true;

        // Write-gated.
        var canWrite = vm.WritesEnabled;
        // Enablement is read once per opening, so a change to WritesEnabled while the menu is open
        // is not reflected.
        GenrePlayNowItem.IsEnabled = canWrite;
        GenrePlayNextItem.IsEnabled = canWrite;
        GenreQueueItem.IsEnabled = canWrite;
    }

    // ---- Item invocation (run the per-item command on the captured target) ----

    private async Task RunGenreCommandAsync(Func<LibraryViewModel, string, Task> run)
    {
        try
        {
            // The genre is passed by its Name string, so the command acts on that name rather than
            // on the node object.
            if (Vm is { } vm && _contextGenre is { } g)
                await run(vm.Library, g.Name);
        }
        catch (Exception)
        {
            // Nothing should propagate to Avalonia's unhandled-exception handler for a user-driven menu click.
        }
    }

    /// <summary>
    /// Fire-and-forget is acceptable here because RunGenreCommandAsync catches every exception
    /// itself.
    /// </summary>
    private void GenrePlayNow_Click(object? sender, RoutedEventArgs e)
        => RunGenreCommandAsync((l, g) => l.PlayNowGenreCommand.ExecuteAsync(g));

    private void GenrePlayNext_Click(object? sender, RoutedEventArgs e)
        => RunGenreCommandAsync((l, g) => l.PlayNextGenreCommand.ExecuteAsync(g));

    private void GenreQueue_Click(object? sender, RoutedEventArgs e)
        => RunGenreCommandAsync((l, g) => l.QueueGenreCommand.ExecuteAsync(g));
}
