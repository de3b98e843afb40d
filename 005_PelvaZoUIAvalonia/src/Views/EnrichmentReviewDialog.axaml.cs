/*
 * Avalonia window that displays an enrichment review view model and closes itself when that model
 * raises ReviewCompleted.
 */
using Avalonia.Controls;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class EnrichmentReviewDialog : Window
{
    /// <summary>
    /// Parameterless constructor leaves DataContext unset and wires no close handler.
    /// </summary>
    public EnrichmentReviewDialog()
    {
        InitializeComponent();
    }

    public EnrichmentReviewDialog(EnrichmentReviewViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.ReviewCompleted += (_, _) => Close();
    }
}
