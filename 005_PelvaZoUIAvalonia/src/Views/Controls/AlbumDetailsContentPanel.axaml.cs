/*
 * Wires the album track grid's right-click handling and context menu to the shared track menu
 * helpers, building the menu from the grid's selected tracks.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.ComponentModel;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views.Controls;
using PelvaZo.Domain.Models;
using PelvaZo.UI.Avalonia.Views.Menus;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class AlbumDetailsContentPanel : UserControl
{
    public AlbumDetailsContentPanel()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which creates AlbumTracksGrid from the markup.
        DetailsTrackMenu.AttachRightClickSelection<Track>(AlbumTracksGrid);
    }

    void AlbumTracksContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        // Any sender other than a ContextMenu is ignored; the cancel args go along to Populate.
        if(sender is ContextMenu contextMenu)
            DetailsTrackMenu.Populate(AlbumTracksGrid, contextMenu, e, DetailsTrackMenu.GetSelectedTracks(AlbumTracksGrid));
    }
}
