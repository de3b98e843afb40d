using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views.Menus;

namespace PelvaZo.UI.Views.Controls;

public partial class ArtistDetailsContentPanel : UserControl
{
    private readonly DetailsTrackMenu _trackMenu;

    public ArtistDetailsContentPanel()
    {
        InitializeComponent();
        _trackMenu = new DetailsTrackMenu(TopTrackContextMenu);
    }

    /// <summary>
    /// Selection is read here, before the ListView's own handler runs.
    /// </summary>
    private void TopTrackList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cancel before the ListView's own handler clears the multi-selection.
        _trackMenu.HandleRightClick(TopTrackList, e, DetailsTrackMenu.SelectedTracks(TopTrackList));
    }

    /// Right-clicking a discography row selects it so the menu commands
    /// below act on that album; a click elsewhere clears the selection.
    private void DiscographyList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        // Walks up to the row or column header that was hit; stopping at a header means header
        // clicks never select a row.
        while (source is not null and not GridViewColumnHeader and not ListViewItem)
            source = VisualTreeHelper.GetParent(source);

        // A right-click on an unselected row makes it the only selection; an already selected row
        // keeps the current selection.
        if (source is ListViewItem { IsSelected: false } item)
        {
            DiscographyList.SelectedItem = item.DataContext;
            return;
        }
        // Clicks outside any row, including on headers, leave nothing selected so the menu is
        // suppressed on opening.
        if (source is not ListViewItem)
            DiscographyList.UnselectAll();
    }

    private void DiscographyMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        // Handled cancels the menu when no album row is selected or the main window is
        // unavailable.
        if (DiscographyList.SelectedItem is not PelvaZo.Domain.Models.AlbumSummaryWithPlays ||
            DetailsTrackMenu.GetMainViewModel() is null)
        {
            e.Handled = true;
            return;
        }

        // Playback items follow the details view's write access.
        var open = (DataContext as ArtistDetailsViewModel)?.WritesEnabled ?? false;
        foreach (var item in DiscographyContextMenu.Items.OfType<MenuItem>()
                     .Where(i => i.Tag as string is "PlayNow" or "PlayNext" or "Queue"))
            item.IsEnabled = open;
    }

    /// The album a discography context menu item acts on: the grid's selected
    /// row, paired with the main window's library. Null when nothing is
    /// selected or the details or main window aren't available. Clears any
    /// album context left from another menu.
    private (LibraryViewModel Library, AlbumCardViewModel Album)? CurrentAlbum()
    {
        if (DiscographyList.SelectedItem is not PelvaZo.Domain.Models.AlbumSummaryWithPlays album ||
            DataContext is not ArtistDetailsViewModel { Details: { } details } ||
            DetailsTrackMenu.GetMainViewModel() is not { } main)
            return null;

        // Cleared so album commands act on the card passed in, not on albums left from another
        // menu.
        main.Library.ContextAlbums = null;
        // Artist-details discography rows don't carry a cover URL.
        var card = new PelvaZo.UI.ViewModels.AlbumCardViewModel(
            new PelvaZo.Domain.Models.AlbumSummary(album.Title, details.Name, album.Year, album.TrackCount, null, null, false, null, null, null));
        return (main.Library, card);
    }

    private async void DiscographyPlayNow_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentAlbum() is (var library, var album))
            await library.PlayNowAlbumCommand.ExecuteAsync(album);
    }

    private async void DiscographyPlayNext_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentAlbum() is (var library, var album))
            await library.PlayNextAlbumCommand.ExecuteAsync(album);
    }

    private async void DiscographyQueue_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentAlbum() is (var library, var album))
            await library.QueueAlbumCommand.ExecuteAsync(album);
    }

    private void DiscographyDetails_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentAlbum() is (var library, var album))
            library.ViewAlbumDetailsCommand.Execute(album);
    }
}
