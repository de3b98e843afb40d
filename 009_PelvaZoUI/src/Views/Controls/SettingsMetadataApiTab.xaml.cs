/*
 * Keeps a settings view model's metadata-service keys in sync with password boxes, whose Password
 * property cannot be data-bound in WPF. Each key box pushes its text to the matching view-model
 * property on every change, and the Test click handlers push it again. SetSavedPlaceholders fills
 * the boxes whose key is reported as saved with a marker string. Every read goes through
 * StripPlaceholder, so the marker itself never reaches the view model.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Controls;

public partial class SettingsMetadataApiTab : UserControl
{
    /// <summary>
    /// Marker shown in a box whose key is already stored, so the box looks filled without holding
    /// the stored value.
    /// </summary>
    private const string SavedPlaceholder = "##SAVED##";

    public SettingsMetadataApiTab()
    {
        InitializeComponent();

        // Handlers are attached after InitializeComponent because the boxes exist only then. Each
        // checks DataContext when it fires, and drops the change if DataContext is unset or of
        // another type.
        LastFmPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.LastFmApiKey = LastFmPassword;
        };

        GeniusPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.GeniusToken = GeniusPassword;
        };

        DiscogsPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.DiscogsToken = DiscogsPassword;
        };

        AcoustIdPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.AcoustIdApiKey = AcoustIdPassword;
        };

        TheAudioDbPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.TheAudioDbApiKey = TheAudioDbPassword;
        };
    }

    // Expose for VM connection
    public string LastFmPassword => StripPlaceholder(LastFmPasswordBox.Password);
    /// <summary>
    /// Worked example for all five getters: "##SAVED##abc" gives "abc" and "##SAVED##" gives "".
    /// "x##SAVED##" comes back unchanged, because the marker must lead and is compared ordinally.
    /// </summary>
    public string GeniusPassword => StripPlaceholder(GeniusPasswordBox.Password);
    public string DiscogsPassword => StripPlaceholder(DiscogsPasswordBox.Password);
    public string AcoustIdPassword => StripPlaceholder(AcoustIdPasswordBox.Password);
    public string TheAudioDbPassword => StripPlaceholder(TheAudioDbPasswordBox.Password);

    /// <summary>
    /// A status sets the marker only if it equals "[saved]" exactly (ordinal and case-sensitive);
    /// any other status leaves the box untouched. Setting Password raises PasswordChanged. The
    /// constructor's handlers then write the stripped value, an empty string, to the view model
    /// when it is the DataContext.
    /// </summary>
    public void SetSavedPlaceholders(SettingsViewModel vm)
    {
        if (vm.LastFmKeyStatus == "[saved]")
            LastFmPasswordBox.Password = SavedPlaceholder;
        if (vm.GeniusKeyStatus == "[saved]")
            GeniusPasswordBox.Password = SavedPlaceholder;
        if (vm.DiscogsKeyStatus == "[saved]")
            DiscogsPasswordBox.Password = SavedPlaceholder;
        if (vm.AcoustIdKeyStatus == "[saved]")
            AcoustIdPasswordBox.Password = SavedPlaceholder;
        if (vm.TheAudioDbKeyStatus == "[saved]")
            TheAudioDbPasswordBox.Password = SavedPlaceholder;
        if (vm.LastFmSharedSecretStatus == "[saved]")
            LastFmSharedSecretPasswordBox.Password = SavedPlaceholder;
    }

    /// <summary>
    /// Copies the box's current stripped value into the view model again on click. This keeps the
    /// two in step even if DataContext was assigned after the last edit.
    /// </summary>
    private void TestLastFm_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.LastFmApiKey = LastFmPassword;
    }

    private void TestGenius_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.GeniusToken = GeniusPassword;
    }

    private void TestDiscogs_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.DiscogsToken = DiscogsPassword;
    }

    private void TestAcoustId_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.AcoustIdApiKey = AcoustIdPassword;
    }

    private void TestTheAudioDb_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.TheAudioDbApiKey = TheAudioDbPassword;
    }

    /// <summary>
    /// Reads the sender rather than a named field, so it serves whichever PasswordBox raises it. As
    /// with the other boxes, the marker is stripped before the value reaches the view model.
    /// </summary>
    private void LastFmSharedSecretPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm && sender is PasswordBox box)
            vm.LastFmSharedSecret = StripPlaceholder(box.Password);
    }

    /// <summary>
    /// A leading placeholder is stripped; only text typed after it is passed through.
    /// </summary>
    private static string StripPlaceholder(string value) =>
        value.StartsWith(SavedPlaceholder, System.StringComparison.Ordinal)
            ? value.Substring(SavedPlaceholder.Length)
            : value;
}
