/*
 * Shows album details bound to the given view model, which loads once the window appears; if
 * loading throws, an error dialog reports the message and the window closes.
 */
using System.Windows;
using PelvaZo.Domain.Models;
using PelvaZo.UI.Services;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

public partial class AlbumDetailsDialog : Window
{
    public AlbumDetailsDialog(AlbumDetailsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        Loaded += async (_, _) =>
        {
            try
            {
                await vm.LoadAsync();
            }
            catch (Exception ex)
            {
                AppDialog.Error(this, "Failed to load album details: " + ex.Message, "Error");
                Close();
            }
        };
    }
}
