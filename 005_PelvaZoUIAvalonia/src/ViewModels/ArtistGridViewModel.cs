/*
 * Keeps the selection state of an artist grid: which cards are selected, how many, whether more
 * than one is selected, and a summary text. UpdateSelectedArtists is the one path that rewrites
 * the selection, sets each card's IsSelected and recomputes the count and summary. The select and
 * toggle commands both go through it, while the select and view commands raise ArtistSelected for
 * the host.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class ArtistGridViewModel : ObservableObject
{
    public ObservableCollection<ArtistCardViewModel> Artists { get; } = new();

    [ObservableProperty]
    private int _selectedArtistCount;

    public bool HasMultipleSelected => SelectedArtistCount > 1;

    [ObservableProperty]
    private string _selectedArtistsSummary = string.Empty;

    private readonly List<ArtistCardViewModel> _selectedArtists = [];

    public IReadOnlyList<ArtistCardViewModel> SelectedArtists => _selectedArtists;

    public event EventHandler<ArtistCardViewModel>? ArtistSelected;

    partial void OnSelectedArtistCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasMultipleSelected));
        // If the count is set to 0 or 1 without going through UpdateSelectedArtists and no longer
        // matches the list, the stored selection is dropped.
        if (value <= 1 && value != _selectedArtists.Count)
            _selectedArtists.Clear();
    }

    public void UpdateSelectedArtists(IEnumerable<ArtistCardViewModel> selected)
    {
        // Copied first because ToggleSelectArtist passes _selectedArtists itself, which the next
        // line clears.
        var selectedList = selected.ToArray();
        _selectedArtists.Clear();
        _selectedArtists.AddRange(selectedList);

        foreach (var artist in Artists)
            artist.IsSelected = _selectedArtists.Contains(artist);

        SelectedArtistCount = _selectedArtists.Count;
        // For example, three selected cards give "3 artists selected".
        SelectedArtistsSummary = SelectedArtistCount switch
        {
            0 => string.Empty,
            1 => _selectedArtists[0].Name,
            _ => $"{SelectedArtistCount} artists selected"
        };
        OnPropertyChanged(nameof(HasMultipleSelected));
    }

    [RelayCommand]
    private void ViewArtist(ArtistCardViewModel artist)
        => ArtistSelected?.Invoke(this, artist);

    [RelayCommand]
    private void SelectArtist(ArtistCardViewModel artist)
    {
        if (artist is null) return;
        // Replaces any existing selection with just this card, then notifies.
        UpdateSelectedArtists([artist]);
        ArtistSelected?.Invoke(this, artist);
    }

    [RelayCommand]
    private void ToggleSelectArtist(ArtistCardViewModel artist)
    {
        if (artist is null) return;
        if (_selectedArtists.Contains(artist))
            _selectedArtists.Remove(artist);
        else
            _selectedArtists.Add(artist);
        UpdateSelectedArtists(_selectedArtists);
    }
}
