/*
 * Wires the details panel's recent-plays list to a shared track context menu and forwards
 * star-rating changes to the view model; both handlers act on `TrackDetailsViewModel.Track` from
 * `DataContext`.
 */
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views.Menus;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelvaZo.UI.Views.Controls;

public partial class TrackDetailsContentPanel : UserControl
{
    private readonly DetailsTrackMenu _trackMenu;

    public TrackDetailsContentPanel()
    {
        InitializeComponent();
        // `RecentPlaysContextMenu` is only created by `InitializeComponent`, so the menu has to be
        // built after it.
        _trackMenu = new DetailsTrackMenu(RecentPlaysContextMenu);
    }

    private void RecentPlaysList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        _trackMenu.HandleRightClick(RecentPlaysList, e, () =>
        {
            // With no view model or track, the factory returns zero rows.
            if (DataContext is not TrackDetailsViewModel vm || vm.Track is null)
                return Array.Empty<TrackMenuRow>();

            var track = vm.Track;
            // The single row describes the panel's current track, not the list item that was
            // clicked.
            return [new TrackMenuRow(track.Id, track.IsFavorite, track.UserRating, track.FilePath, null)];
        });
    }

    /// <summary>
    /// Rating changes are ignored unless the `DataContext` is a `TrackDetailsViewModel`.
    /// </summary>
    internal async void StarRating_RatingChanged(object sender,
        RoutedPropertyChangedEventArgs<int?> e)
    {
        if (DataContext is TrackDetailsViewModel vm)
            await vm.SetRatingAsync(e.NewValue);
    }
}
