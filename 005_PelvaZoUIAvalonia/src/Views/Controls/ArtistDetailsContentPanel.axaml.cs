/*
 * Shows an artist's top tracks and discography in two grids and drives their right-click menus.
 * Top-track menus are filled by the shared DetailsTrackMenu helper from the grid's selected
 * tracks. For discography rows, the selected album summary is turned into an AlbumCardViewModel so
 * the main view model's library album commands can play, queue or open it. Both the menu-opening
 * step and each click handler fetch the main view model and selection again, so each one works on
 * whatever row is selected at that moment.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.Domain.Models;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views.Menus;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class ArtistDetailsContentPanel : UserControl
{
    public ArtistDetailsContentPanel()
    {
        InitializeComponent();
        // Both grids go to DetailsTrackMenu before any menu opens, because the opening handlers
        // below read each grid's SelectedItem.
        DetailsTrackMenu.AttachRightClickSelection<Track>(TopTracksGrid);
        DetailsTrackMenu.AttachRightClickSelection<AlbumSummaryWithPlays>(DiscographyGrid);
    }

    private void TopTracksContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            DetailsTrackMenu.Populate(TopTracksGrid, menu, e,
                DetailsTrackMenu.GetSelectedTracks(TopTracksGrid));
        }
    }

    private void DiscographyContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var main = DetailsTrackMenu.ResolveMainViewModel();
        if (main is null || SelectedAlbumCard() is null)
        {
            // Cancelling stops the menu from appearing when there is no main view model, no album
            // row, or no ArtistDetailsViewModel context.
            e.Cancel = true;
            return;
        }

        // The three playback items follow WritesEnabled each time the menu opens; the details item
        // is left enabled.
        var writesEnabled = main.WritesEnabled;
        DiscographyPlayNowItem.IsEnabled = writesEnabled;
        DiscographyPlayNextItem.IsEnabled = writesEnabled;
        DiscographyQueueItem.IsEnabled = writesEnabled;
    }

    /// <summary>
    /// Resolve the album row under the grid's (right-click-anchored)
    /// selection and project it to the card-shaped view-model the library
    /// album commands expect.
    /// </summary>
    private AlbumCardViewModel? SelectedAlbumCard()
    {
        if (DiscographyGrid.SelectedItem is not Domain.Models.AlbumSummaryWithPlays summary
            || DataContext is not ArtistDetailsViewModel vm)
            return null;

        // The year and track count come from the row, and the artist name comes from the page's
        // details; other card fields keep their defaults.
        return new AlbumCardViewModel
        {
            Album = summary.Title,
            Artist = vm.Details.Name,
            Year = summary.Year,
            TrackCount = summary.TrackCount,
        };
    }

    private async Task RunAlbumCommandAsync(
        Func<LibraryViewModel, AlbumCardViewModel, Task> run)
    {
        // Callers discard the returned task, so any exception thrown by the command is caught here
        // because nothing else awaits it.
        try
        {
            if (DetailsTrackMenu.ResolveMainViewModel() is { } main
                && SelectedAlbumCard() is { } card)
            {
                await run(main.Library, card);
            }
        }
        catch (Exception)
        {
        }
    }

    private void DiscographyPlayNow_Click(object? sender, RoutedEventArgs e)
        => _ = RunAlbumCommandAsync((l, a) => l.PlayNowAlbumCommand.ExecuteAsync(a));

    private void DiscographyPlayNext_Click(object? sender, RoutedEventArgs e)
        => _ = RunAlbumCommandAsync((l, a) => l.PlayNextAlbumCommand.ExecuteAsync(a));

    private void DiscographyQueue_Click(object? sender, RoutedEventArgs e)
        => _ = RunAlbumCommandAsync((l, a) => l.QueueAlbumCommand.ExecuteAsync(a));

    private void DiscographyDetails_Click(object? sender, RoutedEventArgs e)
    {
        if (DetailsTrackMenu.ResolveMainViewModel() is { } main
            && SelectedAlbumCard() is { } card)
        {
            // Opening details runs synchronously through Execute, so it has no surrounding catch.
            main.Library.ViewAlbumDetailsCommand.Execute(card);
        }
    }
}
