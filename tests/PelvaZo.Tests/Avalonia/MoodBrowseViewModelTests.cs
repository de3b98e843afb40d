/*
 * Loads 300 mood facets, more than the first revealed chunk, and checks that the show-all command
 * reveals every chip and clears the hidden flag.
 */
using PelvaZo.Domain.Models;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.Tests.Avalonia;

/// <summary>The mood view's chips, revealed a chunk at a time.</summary>
public sealed class MoodBrowseViewModelTests
{
    [Fact]
    public void Show_all_reveals_every_mood_past_the_first_chunk()
    {
        var moods = new MoodBrowseViewModel();
        moods.Load(Enumerable.Range(1, 300).Select(i => new FacetBrowseResult("Mood " + i, 1)).ToList());

        moods.ShowAllMoodsCommand.Execute(null);

        Assert.Equal(300, moods.MoodChips.Count);
        Assert.False(moods.HasHiddenMoods);
    }
}
