/*
 * Window for a ReEnrichmentViewModel; the view model's RequestClose closes it, and its data loads
 * once the window has loaded.
 */
using PelvaZo.UI.ViewModels;
using System.Windows;

namespace PelvaZo.UI.Views;

public partial class ReEnrichmentDialog : Window
{
    public ReEnrichmentDialog(ReEnrichmentViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += (_, _) => Close();
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
