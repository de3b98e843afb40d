/*
 * Holds the album grid. Load wraps each AlbumSummary in an AlbumCardViewModel, all sharing one
 * artwork resolver, and swaps them into Albums in a single ReplaceAll call. SelectAlbum records
 * the chosen card, then raises AlbumDrillDown so listeners can open that album.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.UI.ViewModels;

public partial class AlbumGridViewModel : ObservableObject
{
    private readonly ILocalArtworkResolver _resolver;

    public BulkObservableCollection<AlbumCardViewModel> Albums { get; } = new();

    [ObservableProperty]
    private AlbumCardViewModel? selectedAlbum;

    [ObservableProperty]
    private string? filterArtist;

    public AlbumGridViewModel(ILocalArtworkResolver resolver)
    {
        _resolver = resolver;
    }

    public void Load(IReadOnlyList<AlbumSummary> albums)
    {
        // ToList builds every card before Albums is touched, so the collection changes in one
        // swap.
        var cards = albums.Select(a => new AlbumCardViewModel(a, _resolver)).ToList();
        Albums.ReplaceAll(cards);
    }

    [RelayCommand]
    public void SelectAlbum(AlbumCardViewModel card)
    {
        SelectedAlbum = card;
        // SelectedAlbum is set before the event fires, so handlers already see the new selection.
        AlbumDrillDown?.Invoke(this, card.Summary);
    }

    [RelayCommand]
    private void ClearArtistFilter() => FilterArtist = null;

    public event System.EventHandler<AlbumSummary>? AlbumDrillDown;
}
