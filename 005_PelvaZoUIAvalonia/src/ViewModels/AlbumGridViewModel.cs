/*
 * Holds the album cards, the selected card and an optional artist filter for a grid. The generated
 * commands update this state, then raise events for the owner. A non-empty FilterArtist turns
 * HasFilterArtist on through the change hook; clearing resets both and raises ArtistFilterCleared.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class AlbumGridViewModel : ObservableObject
{
    public ObservableCollection<AlbumCardViewModel> Albums { get; } = new();

    [ObservableProperty]
    private AlbumCardViewModel _selectedAlbum;

    [ObservableProperty]
    private string _filterArtist;

    [ObservableProperty]
    private bool _hasFilterArtist;

    public event EventHandler<AlbumCardViewModel> AlbumSelected;

    /// <summary>Raised when the user clears the "Albums by" chip, so the grid shows every album again.</summary>
    public event EventHandler ArtistFilterCleared;

    [RelayCommand]
    private void SelectAlbum(AlbumCardViewModel album)
    {
        // Set before the event fires, so handlers that read SelectedAlbum see the new card.
        SelectedAlbum = album;
        AlbumSelected?.Invoke(this, album);
    }

    [RelayCommand]
    private void ClearArtistFilter()
    {
        FilterArtist = null;
        HasFilterArtist = false;
        ArtistFilterCleared?.Invoke(this, EventArgs.Empty);
    }

    partial void OnFilterArtistChanged(string value)
    {
        HasFilterArtist = !string.IsNullOrEmpty(value);
    }
}
