/*
 * Dialog for file organization settings, bound to its view model, which it loads once the window
 * is shown and to which it forwards preset choices.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaZo.Domain.Interfaces;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

public partial class FileOrganizationDialog : Window
{
    private readonly FileOrganizationViewModel _vm;

    public FileOrganizationDialog(FileOrganizationViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _vm.LoadAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A preset picked in the combo box is run through ApplyPresetCommand; a cleared selection
        // or a non-preset item is ignored.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is FileOrganizationPreset preset)
        {
            _vm.ApplyPresetCommand.Execute(preset);
        }
    }
}
