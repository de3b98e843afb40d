using System.Windows;
using PelvaZo.UI.Services;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

/// <summary>
/// Details of one track. The dialog owns its view model: it loads it once shown and disposes it
/// when closed.
/// </summary>
public partial class TrackDetailsDialog : Window
{
    public TrackDetailsDialog(TrackDetailsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Closed += (_, _) => vm.Dispose();
        Loaded += async (_, _) =>
        {
            try
            {
                await vm.LoadAsync();
            }
            catch (Exception ex)
            {
                AppDialog.Error(this, "Failed to load track details: " + ex.Message, "Error");
                Close();
            }
        };
    }
}
