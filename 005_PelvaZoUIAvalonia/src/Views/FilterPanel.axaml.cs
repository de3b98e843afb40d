/*
 * Code-behind for a panel whose rating radio buttons write their integer Tag into the data
 * context's Filter.MinRating.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelvaZo.UI.Avalonia.Views;

public partial class FilterPanel : UserControl
{
    public FilterPanel()
    {
        InitializeComponent();
    }

    private void RatingRadio_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb &&
            rb.Tag is string tag &&
            int.TryParse(tag, out var rating))
        {
            // Dynamic access resolves Filter at run time, and a null context or Filter leaves the
            // rating unchanged.
            dynamic? dc = DataContext;
            if (dc?.Filter != null)
            {
                dc.Filter.MinRating = rating;
            }
        }
    }
}
