/*
 * Dialog window that takes a view model as its data context, loads it once opened, and closes when
 * the view model asks.
 */
using Avalonia.Controls;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class ReEnrichmentDialog : Window
{
    public ReEnrichmentDialog()
    {
        InitializeComponent();
    }

    public ReEnrichmentDialog(ReEnrichmentViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += (_, _) => Close();
        // Loading starts only after the window is shown, not during construction.
        Opened += async (_, _) => await vm.LoadAsync();
    }
}
