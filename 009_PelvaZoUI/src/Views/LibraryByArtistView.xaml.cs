using PelvaZo.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelvaZo.UI.Views;

/// <summary>
/// Interaction logic for LibraryByArtistView.xaml
/// </summary>
public partial class LibraryByArtistView : UserControl
{
    /// <summary>
    /// Constructs a new <see cref="LibraryByArtistView"/>
    /// </summary>
    public LibraryByArtistView()
    {
        InitializeComponent();
        // The artist menu is the item style's; the markup compiler connects no handlers inside a
        // style's setter values, so they are hooked here.
        var artistMenu = (ContextMenu)ArtistListBox.ItemContainerStyle.Setters.OfType<Setter>()
            .Single(s => s.Property == ContextMenuProperty).Value;
        artistMenu.Opened += ArtistContextMenu_Opened;
        artistMenu.Closed += ArtistContextMenu_Closed;
        artistMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(ArtistMenuItem_Click));
    }

    /// <summary>
    /// Sends the current `SelectedItems` selection to the view model's `ArtistGrid`.
    /// </summary>
    /// <param name="sender">Event sender, which is the `ArtistListBox`</param>
    /// <param name="e">The Event arguments</param>
    private void ArtistListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            // Hands over the live SelectedItems collection itself, not a snapshot of it.
            vm.Library.ArtistGrid.UpdateSelectedArtists(ArtistListBox.SelectedItems);
        }
    }

    /// <summary>
    /// Right-clicking an item that isn't already selected selects it first, so the context menu
    /// acts on what the user pointed at rather than whatever was selected before. Right-clicking
    /// an already-selected item keeps the existing multi-selection.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">Event data for the event.</param>
    private void ArtistListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? d;
        // Walks up to the enclosing ListBoxItem. This reaches null when the click lands outside
        // any item.
        for (d = e.OriginalSource as DependencyObject;
             d != null && d is not ListBoxItem;
             d = VisualTreeHelper.GetParent(d))
        {
        }

        if (d is ListBoxItem { IsSelected: false } item)
        {
            // Only an unselected item replaces the selection, so right-clicking within a
            // multi-selection keeps it intact.
            ArtistListBox.SelectedItem = item.DataContext;
        }
    }

    /// <summary>
    /// Stores the selected artists (in display order) as the menu's context artists, plus sets
    /// the singular/plural header counts and the single-only items' enabled state.
    /// </summary>
    /// <param name="sender">The object that raised the event (the context menu).</param>
    /// <param name="e">Event data for the event.</param>
    private void ArtistContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // The selected artists are collected in display order. SelectedItems by itself is in
        // selection order.
        vm.Library.ContextArtists = ArtistListBox.Items.OfType<ArtistCardViewModel>()
            .Where(artist => ArtistListBox.SelectedItems.Contains(artist))
            .ToArray();
        int count = vm.Library.ContextArtists.Count;

        // Separators have no Tag and are skipped. A repeated Tag would make ToDictionary throw.
        var actions = menu.Items.OfType<MenuItem>()
            .Where(item => item.Tag is string)
            .ToDictionary(item => (string)item.Tag);
        void SetHeaders(string tag, string single, string plural)
        {
            if (actions.TryGetValue(tag, out MenuItem? item))
            {
                // Counts of 0 or 1 take the singular header. For example, 2 artists gives "↺
                // Rescan 2 Artists…".
                item.Header = count > 1 ? plural : single;
            }
        }

        SetHeaders("PlayNow", "▶ Play Now", $"▶ Play {count} Artists Now");
        SetHeaders("PlayNext", "⏭ Play Next", $"⏭ Play {count} Artists Next");
        SetHeaders("Queue", "+ Add to Queue", $"+ Queue {count} Artists");
        SetHeaders("Enrich", "🔄 Enrich All Tracks…", $"🔄 Enrich {count} Artists…");
        SetHeaders("Rescan", "↺ Rescan File Tags…", $"↺ Rescan {count} Artists…");
        SetHeaders("Remove", "🗑 Remove All Tracks by Artist…", $"🗑 Remove {count} Artists' Tracks…");
        foreach (var item in actions.Where(kv => kv.Key is "RenameArtist" or "ArtistDetails")
                                    .Select(kv => kv.Value))
        {
            // Rename and Details each act on exactly one artist, so they are enabled only when the
            // count is 1.
            item.IsEnabled = count == 1;
        }
    }

    /// <summary>
    /// Runs the artist command the clicked item's Tag names on the menu's context artists (the
    /// commands take the whole selection from them; the first stands for a single artist).
    /// </summary>
    private async void ArtistMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not MenuItem { Tag: string tag }
            || DataContext is not MainWindowViewModel vm
            || vm.Library.ContextArtists?.FirstOrDefault() is not { } artist)
        {
            return;
        }

        var library = vm.Library;
        switch (tag)
        {
            case "PlayNow": await library.PlayNowArtistCommand.ExecuteAsync(artist); break;
            case "PlayNext": await library.PlayNextArtistCommand.ExecuteAsync(artist); break;
            case "Queue": await library.QueueArtistCommand.ExecuteAsync(artist); break;
            case "Enrich": await library.EnrichArtistCommand.ExecuteAsync(artist); break;
            case "Rescan": await library.RescanArtistCommand.ExecuteAsync(artist); break;
            case "RenameArtist": await library.RenameArtistCommand.ExecuteAsync(artist); break;
            case "ArtistDetails": library.ViewArtistDetailsCommand.Execute(artist); break;
            case "Remove": await library.RemoveArtistCommand.ExecuteAsync(artist); break;
        }
    }

    /// <summary>
    /// Opens the double-clicked artist: the albums view, narrowed to that artist.
    /// </summary>
    private void ArtistItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem { DataContext: ArtistCardViewModel artist } && DataContext is MainWindowViewModel vm)
        {
            vm.Library.ArtistGrid.SelectArtistCommand.Execute(artist);
        }
    }

    /// <summary>
    /// Empty the artist context-artist list so the next menu doesn't get items from this one.
    /// </summary>
    /// <param name="sender">The object that raised the event (the context menu).</param>
    /// <param name="e">Event data for the event.</param>
    private void ArtistContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var snapshot = vm.Library.ContextArtists;
        // Deferred at Background priority so that a command invoked from the closing menu can
        // still read ContextArtists. The snapshot check prevents clearing a list that a reopened
        // menu has already set.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Don't clear if the menu has already reopened and rebuilt its selection in the meantime
            if (vm.Library.ContextArtists == snapshot)
            {
                vm.Library.ContextArtists = null;
            }
        });
    }
}
