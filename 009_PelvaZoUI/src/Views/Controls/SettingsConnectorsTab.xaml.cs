using System.Windows.Controls;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Controls;

/// <summary>
/// Connections to outside accounts. The Spotify client id is typed into a PasswordBox, which cannot
/// be bound, so the box pushes each change to the view model itself.
/// </summary>
public partial class SettingsConnectorsTab : UserControl
{
    /// <summary>Shown in the box when a client id is stored; it never reaches the view model.</summary>
    private const string SavedPlaceholder = "##SAVED##";

    public SettingsConnectorsTab()
    {
        InitializeComponent();
        SpotifyClientIdPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.SpotifyClientId = SpotifyClientIdPasswordBox.Password.StartsWith(SavedPlaceholder, System.StringComparison.Ordinal)
                    ? SpotifyClientIdPasswordBox.Password.Substring(SavedPlaceholder.Length)
                    : SpotifyClientIdPasswordBox.Password;
        };
    }

    /// <summary>Fills the box with the placeholder when a client id is stored.</summary>
    public void SetSavedPlaceholders(SettingsViewModel vm)
    {
        if (vm.SpotifyClientIdStatus == "[saved]")
            SpotifyClientIdPasswordBox.Password = SavedPlaceholder;
    }
}
