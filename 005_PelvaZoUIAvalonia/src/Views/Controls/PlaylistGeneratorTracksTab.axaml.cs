/*
 * Routes input on the track search tab to the playlist generator view model: Enter or a double-tap
 * commits the selected suggestion as a seed, and Enter with no selection runs the track search.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using ViewModel = PelvaZo.UI.Avalonia.ViewModels.PlaylistGeneratorViewModel;
using SeedVm = PelvaZo.UI.Avalonia.ViewModels.TrackViewModel;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistGeneratorTracksTab : UserControl
{
    public PlaylistGeneratorTracksTab()
    {
        InitializeComponent();
    }

    internal async void TrackSearch_KeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not ViewModel vm) return;

        // If user selected a suggestion and presses Enter, commit it as a seed
        if (TrackSuggestionList.SelectedItem is SeedVm selected)
        {
            vm.AddTrackSeedCommand.Execute(selected);
            return;
        }

        // Reached only when no suggestion is selected.
        await vm.SearchTracksCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Ignored unless a suggestion is selected and the data context is the generator view model.
    /// </summary>
    internal void TrackSuggestion_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (TrackSuggestionList.SelectedItem is SeedVm selected &&
            DataContext is ViewModel vm)
        {
            vm.AddTrackSeedCommand.Execute(selected);
        }
    }
}
