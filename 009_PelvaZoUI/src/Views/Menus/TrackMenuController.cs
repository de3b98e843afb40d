using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Menus;

/// Owns a ContextMenu's lifecycle: rebuild per right-click, set
/// LibraryViewModel.ContextTrackIds while open (so toolbar commands and the
/// fallback act on the right-clicked row), clear it on close, and rebuild on
/// keyboard (context-menu key) with nothing right-clicked.
public sealed class TrackMenuController
{
    private readonly ContextMenu _menu;
    private readonly Func<MainWindowViewModel?> _getViewModel;
    private bool? _allFavorite;
    private Action? _onOpened;
    private Action? _onClosed;
    private int _version;
    private IReadOnlyList<int> _trackIds = Array.Empty<int>();

    public TrackMenuController(ContextMenu menu, Func<MainWindowViewModel?> getViewModel)
    {
        _menu = menu;
        _getViewModel = getViewModel;
        _menu.Opened += (_, _) => OnOpened();
        _menu.Closed += (_, _) => OnClosed();
    }

    public bool HasItems => _menu.Items.Count > 0;

    public void Rebuild(
        TrackMenuSelection selection,
        TrackMenuSurface surface,
        TrackMenuContext context,
        TrackContextMenuBuilder.ActionHandler execute,
        IEnumerable<Control>? extras = null,
        Action? onOpened = null,
        Action? onClosed = null)
    {
        // Bumped before clearing so a pending close callback from the previous menu sees a changed
        // version and skips its Clear.
        _version++;
        Clear();
        // With no selection the menu stays empty, so HasItems is false and the keyboard fallback
        // may rebuild it.
        if (selection.Count == 0)
            return;

        _trackIds = selection.TrackIds;
        _allFavorite = selection.AllFavorite;
        _onOpened = onOpened;
        _onClosed = onClosed;
        var rows = TrackContextMenuModel.Build(selection, surface, context);
        TrackContextMenuBuilder.Populate(_menu, rows, selection.TrackIds, execute, extras, OnPlaylistCreatedAsync);
    }

    public void Clear()
    {
        _menu.Items.Clear();
        _trackIds = Array.Empty<int>();
        _allFavorite = null;
        _onOpened = null;
        _onClosed = null;
    }

    private void OnOpened()
    {
        // Context ids are set on open, not at build time, so each reopen of the same menu restores
        // them after a close reset them.
        if (_trackIds.Count > 0)
            _getViewModel()?.Library.SetContextTrackIds(_trackIds, _allFavorite);
        _onOpened?.Invoke();
    }

    private void OnClosed()
    {
        var vm = _getViewModel();
        // Snapshot taken now; the deferred reset only clears ids still owned by this menu, not
        // ones another menu set in the meantime.
        var snapshot = vm?.Library.ContextTrackIds;
        var onClosed = _onClosed;
        var version = _version; // distinguishes "same row reopened" from "next view"
        // Deferred at Background priority so a clicked item's command still sees the context ids
        // before they are cleared.
        _menu.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (vm is not null && ReferenceEquals(vm.Library.ContextTrackIds, snapshot))
                vm.Library.ContextTrackIds = null;
            onClosed?.Invoke();
            // Skip clearing when Rebuild ran before this callback, so the new menu's items
            // survive.
            if (_version == version)
                Clear();
        }));
    }

    private async Task OnPlaylistCreatedAsync()
    {
        if (_getViewModel() is { } vm)
            await vm.Playlists.LoadAsync();
    }

    /// Keyboard fallback (context-menu key): rebuild on ContextMenuOpening when
    /// nothing was right-clicked (CursorLeft < 0). `rebuild` resolves the
    /// surface's table-selection fallback.
    public void AttachKeyboardFallback(FrameworkElement owner, Action rebuild)
    {
        owner.ContextMenuOpening += (_, e) =>
        {
            // CursorLeft below zero means the keyboard opened the menu; an already populated menu
            // is left as built.
            if (e.CursorLeft < 0 && !HasItems)
                rebuild();
        };
    }

    /// Selected tracks in display order (the highlight set can include
    /// collapsed children the grid doesn't show).
    public static List<T> SelectedInDisplayOrder<T>(ItemsControl list, System.Collections.IList selectedItems) where T : class
    {
        // Set lookup keeps this linear; the result follows the list's item order, not the
        // selection order.
        var selected = new HashSet<object>(selectedItems.Cast<object>());
        return list.Items.OfType<T>().Where(selected.Contains).ToList();
    }
}
