/*
 * Code-behind for an album's track-list panel that passes each preview right-click on the list to
 * a DetailsTrackMenu, along with the current track selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views.Menus;

namespace PelvaZo.UI.Views.Controls;

public partial class AlbumDetailsContentPanel : UserControl
{
    private readonly DetailsTrackMenu _trackMenu;

    public AlbumDetailsContentPanel()
    {
        InitializeComponent();
        // TrackContextMenu exists only after InitializeComponent, so the menu wrapper must be
        // built after that call.
        _trackMenu = new DetailsTrackMenu(TrackContextMenu);
    }

    private void TrackList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cancel before the ListView's own handler clears the multi-selection.
        _trackMenu.HandleRightClick(TrackList, e, DetailsTrackMenu.SelectedTracks(TrackList));
    }
}
