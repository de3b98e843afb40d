/*
 * Handles input on the playlist generator's track search list. Enter adds the selected suggestion
 * as a seed, or runs a search when nothing is selected. A double-click adds the selected
 * suggestion.
 */
using System.Windows.Controls;
using System.Windows.Input;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Controls;

public partial class PlaylistGeneratorTracksTab : UserControl
{
    /// <summary>
    /// Casts DataContext on every access, so it must be a PlaylistGeneratorViewModel whenever a
    /// handler fires.
    /// </summary>
    private PlaylistGeneratorViewModel Vm => (PlaylistGeneratorViewModel)DataContext;

    public PlaylistGeneratorTracksTab()
    {
        InitializeComponent();
    }

    private async void TrackSearch_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (TrackSuggestionList.SelectedItem is TrackViewModel track)
            {
                Vm.AddTrackSeedCommand.Execute(track);
            }
            else
            {
                await Vm.SearchTracksAsync();
            }
        }
    }

    private void TrackSuggestion_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TrackSuggestionList.SelectedItem is TrackViewModel track)
        {
            Vm.AddTrackSeedCommand.Execute(track);
        }
    }
}
