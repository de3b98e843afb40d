/*
 * Lets the user pick the automated database backup folder in a Windows Forms folder dialog and
 * writes the choice to the settings view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Controls;

public partial class SettingsBackupsTab : System.Windows.Controls.UserControl
{
    public SettingsBackupsTab()
    {
        InitializeComponent();
    }

    private void BrowseAutomatedBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        // Without a SettingsViewModel as DataContext, the click does nothing.
        if (DataContext is not SettingsViewModel viewModel)
        {
            return;
        }

        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder where automated PelvaZo database backups should be stored.",
            UseDescriptionForTitle = true,
            SelectedPath = string.IsNullOrWhiteSpace(viewModel.AutomatedDatabaseBackupFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : viewModel.AutomatedDatabaseBackupFolder
        };

        // Cancelling leaves the existing setting unchanged.
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            viewModel.AutomatedDatabaseBackupFolder = dialog.SelectedPath;
        }
    }
}
