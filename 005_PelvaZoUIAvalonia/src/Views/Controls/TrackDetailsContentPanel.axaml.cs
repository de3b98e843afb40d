/*
 * Code-behind for a track details panel: the constructor wires the star rating, right-click row
 * selection on the recent plays grid, and a wrapped card layout for similar tracks. Opening the
 * context menu and changing the rating both read the TrackDetailsViewModel from DataContext and
 * act only when it is present.
 */
using System.Diagnostics.CodeAnalysis;
using PelvaZo.Domain.Models;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views.Menus;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class TrackDetailsContentPanel : UserControl
{
    public TrackDetailsContentPanel()
    {
        InitializeComponent();
        StarRating.AddHandler(StarRatingControl.RatingChangedEvent, StarRating_RatingChanged);
        DetailsTrackMenu.AttachRightClickSelection<PlayHistory>(RecentPlaysGrid);
        // Similar tracks show as wrapped cards; each card's menu reaches the view model through
        // the list's Tag.
        SimilarTracksList.ItemsPanel = CreateWrapItemsPanel();
        SimilarTracksList.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<object>(
            (_, _) => (Control)SimilarTrackCard.Build(null!));
    }

    private void RecentPlaysContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling keeps the menu closed when there is no view model or no loaded track, so its
        // items never run without a track.
        if (sender is not ContextMenu menu || DataContext is not TrackDetailsViewModel vm || vm.Track is not { } track)
        {
            e.Cancel = true;
            return;
        }

        // The menu acts on the panel's one track, passed as a one-item list.
        DetailsTrackMenu.Populate(RecentPlaysGrid, menu, e, [track]);
    }

    private void StarRating_RatingChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is StarRatingControl sr && DataContext is TrackDetailsViewModel vm
            && sr.Rating is { } r)
        {
            // The command is not awaited, so the handler returns before the rating is saved; a
            // null rating is never sent.
            _ = vm.SetRatingCommand.ExecuteAsync(r);
        }
    }
}
