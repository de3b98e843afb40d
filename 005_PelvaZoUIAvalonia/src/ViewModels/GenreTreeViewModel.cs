/*
 * Keeps a genre tree's nodes and current choice, announcing each choice made through SelectGenre.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class GenreTreeViewModel : ObservableObject
{
    public ObservableCollection<GenreNode> Genres { get; } = new();

    [ObservableProperty]
    private GenreNode? _selectedGenre;

    public event EventHandler<GenreNode>? GenreSelected;

    public void SelectGenre(GenreNode genre)
    {
        // Assigning first means GenreSelected handlers already see the new SelectedGenre.
        SelectedGenre = genre;
        GenreSelected?.Invoke(this, genre);
    }
}
