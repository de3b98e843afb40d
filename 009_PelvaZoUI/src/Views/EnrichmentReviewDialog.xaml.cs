/*
 * Shows an enrichment review and closes itself when its view model raises ReviewCompleted.
 */
using System.Windows;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

public partial class EnrichmentReviewDialog : Window
{
    public EnrichmentReviewDialog(EnrichmentReviewViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.ReviewCompleted += (_, _) => Close();
    }
}
