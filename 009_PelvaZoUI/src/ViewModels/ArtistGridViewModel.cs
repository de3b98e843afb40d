/*
 * Backs an artist grid. Load wraps each artist summary in a card that shares one artwork resolver,
 * and it resets the selection. The view passes its multi-selection to UpdateSelectedArtists, and
 * the resulting count drives the summary and playlist-menu texts. Picking a single card through
 * SelectArtist raises ArtistDrillDown with that card's summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Services.LocalArtwork;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaZo.UI.ViewModels;

public partial class ArtistGridViewModel : ObservableObject
{
    private readonly ILocalArtworkResolver _resolver;

    [ObservableProperty]
    private ArtistCardViewModel? selectedArtist;

    /// <summary>
    /// Changing the count raises notifications for both derived texts, which have no backing field
    /// of their own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedArtistsSummary))]
    [NotifyPropertyChangedFor(nameof(CreateArtistCompilationMenuText))]
    private int selectedArtistCount;

    public BulkObservableCollection<ArtistCardViewModel> Artists { get; } = new();
    public List<ArtistCardViewModel> SelectedArtists { get; } = new();

    public string SelectedArtistsSummary =>
        SelectedArtistCount == 1
            ? "Selected: 1 artist"
            : $"Selected: {SelectedArtistCount} artists";

    /// <summary>
    /// Count 0 or below gives the generic label, 1 the singular form, and 3 gives "Create Playlist
    /// from 3 Selected Artists...".
    /// </summary>
    public string CreateArtistCompilationMenuText =>
        SelectedArtistCount switch
        {
            <= 0 => "🎵 Create Playlist from Selected Artists...",
            1 => "🎵 Create Playlist from 1 Selected Artist...",
            _ => $"🎵 Create Playlist from {SelectedArtistCount} Selected Artists..."
        };

    public event EventHandler<ArtistSummary>? ArtistDrillDown;

    public ArtistGridViewModel(ILocalArtworkResolver resolver)
    {
        _resolver = resolver;
    }

    /// <summary>
    /// Replaces every card in one ReplaceAll call, then clears the selection, because the selected
    /// cards belonged to the replaced set.
    /// </summary>
    public void Load(IReadOnlyList<ArtistSummary> artists)
    {
        var cards = artists.Select(a => new ArtistCardViewModel(a, _resolver)).ToList();
        Artists.ReplaceAll(cards);
        SelectedArtists.Clear();
        SelectedArtistCount = 0;
    }

    /// <summary>
    /// Subscribers to ArtistDrillDown run after SelectedArtist has already been updated.
    /// </summary>
    [RelayCommand]
    public void SelectArtist(ArtistCardViewModel card)
    {
        SelectedArtist = card;
        ArtistDrillDown?.Invoke(this, card.Summary);
    }

    /// <summary>
    /// Rebuilds the list on each call and skips items that are not artist cards. The count is set
    /// last, so notifications see the finished list.
    /// </summary>
    public void UpdateSelectedArtists(IList selectedItems)
    {
        SelectedArtists.Clear();
        foreach (var item in selectedItems)
        {
            if (item is ArtistCardViewModel card)
            {
                SelectedArtists.Add(card);
            }
        }
        SelectedArtistCount = SelectedArtists.Count;
    }
}
