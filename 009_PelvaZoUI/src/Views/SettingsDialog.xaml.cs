/*
 * Settings window. On first load it fills the tab browser, adding the local-only tabs only when
 * IsLocalMode, then snapshots the values. Closing is guarded: it is blocked during a save and
 * passes straight through after Saved or a discard. Otherwise it prompts when IsDirty is set, any
 * key or token field holds text, or the snapshot differs. _closePermitted lets the Saved handler
 * and the discard path close without reaching the prompt again.
 */
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views.Controls;
using System.ComponentModel;
using System.Windows;

namespace PelvaZo.UI.Views;

public partial class SettingsDialog : Window
{
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Set by the Saved handler and the discard choice so that Window_Closing returns at once.
    /// </summary>
    private bool _closePermitted;
    /// <summary>
    /// Null until the first Loaded completes; HasChanges is then compared with != true, so a
    /// missing snapshot counts as no changes.
    /// </summary>
    private SettingsEditSnapshot? _editSnapshot;
    private bool _initialized;
    /// <summary>
    /// Held in fields so SetSavedPlaceholders can be called on the same instances after
    /// registration; they are created even when local mode leaves them unregistered.
    /// </summary>
    private readonly SettingsMetadataApiTab MetadataApiTab = new SettingsMetadataApiTab();
    private readonly SettingsConnectorsTab ConnectorsTab = new SettingsConnectorsTab();
    private readonly SettingsSimilarityTab SimilarityTab = new SettingsSimilarityTab();

    public SettingsDialog(SettingsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // FavoritesExport is disposed whenever the window closes, whichever path closed it.
        Closed += (_, _) => vm.FavoritesExport.Dispose();
        vm.Saved += (_, _) =>
        {
            _closePermitted = true;
            Close();
        };
        // Cancelled closes without setting _closePermitted, so this close still goes through the
        // unsaved-changes check.
        vm.Cancelled += (_, _) => Close();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // LoadAsync runs on every Loaded, while _initialized makes the tab registration below run
        // only once.
        await _vm.LoadAsync();
        if (_initialized) return;
        _initialized = true;

        Browser.Add("Appearance", new SettingsAppearanceTab(), _vm);
        Browser.Add("Playback", new SettingsPlaybackTab(), _vm);
        Browser.Add("Notifications", new SettingsNotificationsTab(), _vm);
        if (_vm.IsLocalMode)
        {
            Browser.Add("MetadataApi", MetadataApiTab, _vm);
            Browser.Add("AiAssisted", new SettingsAiAssistedTab(), _vm);
            Browser.Add("Similarity", SimilarityTab, _vm);
            Browser.Add("Normalization", new SettingsNormalizationTab(), _vm);
            Browser.Add("Connectors", ConnectorsTab, _vm);
            Browser.Add("RemoteServer", new SettingsRemoteServerTab(), _vm);
            Browser.Add("Backups", new SettingsBackupsTab(), _vm);
        }

        Browser.Add("RemoteConnection", new SettingsRemoteConnectionTab(), _vm);
        // Called after every Add. The placeholders are set only after it.
        Browser.Navigation.CompleteRegistration();
        MetadataApiTab.SetSavedPlaceholders(_vm);
        ConnectorsTab.SetSavedPlaceholders(_vm);
        SimilarityTab.SetSavedPlaceholders(_vm);

        // The baseline is taken after loading and tab setup; HasChanges compares the current
        // values against it.
        _editSnapshot = new SettingsEditSnapshot(_vm);
    }

    private async void Window_Closing(object sender, CancelEventArgs e)
    {
        // Set by Saved or discard; the close goes ahead with no checks.
        if (_closePermitted) return;
        // Don't tear the dialog down mid-save.
        if (_vm.IsSaving)
        {
            e.Cancel = true;
            return;
        }

        // Non-blank text in any of these fields counts as unsaved input, whatever IsDirty says.
        bool hasUnsavedInput =
            !string.IsNullOrWhiteSpace(_vm.LastFmApiKey) ||
            !string.IsNullOrWhiteSpace(_vm.GeniusToken) ||
            !string.IsNullOrWhiteSpace(_vm.DiscogsToken) ||
            !string.IsNullOrWhiteSpace(_vm.AcoustIdApiKey) ||
            !string.IsNullOrWhiteSpace(_vm.TheAudioDbApiKey) ||
            !string.IsNullOrWhiteSpace(_vm.AnthropicApiKey) ||
            !string.IsNullOrWhiteSpace(_vm.GeminiApiKey) ||
            !string.IsNullOrWhiteSpace(_vm.OpenAiCompatibleApiKey) ||
            !string.IsNullOrWhiteSpace(_vm.SpotifyClientId);

        // When nothing is pending the close proceeds and only the theme is reverted.
        if (!_vm.IsDirty && !hasUnsavedInput && _editSnapshot?.HasChanges(_vm) != true)
        {
            _vm.RevertTheme();
            return;
        }

        // Intercept close to ask Save / Discard / Cancel.
        e.Cancel = true;
        // e.Cancel is set before any await because the closing decision is read when this handler
        // first returns. The modal Save/Discard/Cancel prompt is then shown.
        var dialog = new UnsavedSettingsDialog
        {
            Owner = this
        };
        dialog.ShowDialog();

        switch (dialog.Choice)
        {
            case "save":
                // The Saved event will close the dialog.
                await _vm.SaveCommand.ExecuteAsync(null);
                break;
            case "discard":
                _vm.RevertTheme();
                // Set before the deferred Close so that the next Window_Closing passes the first
                // check.
                _closePermitted = true;
                // Close on next dispatch so the cancel takes effect cleanly.
                Dispatcher.BeginInvoke(new Action(Close));
                break;
            // "cancel": stay open; e.Cancel already set above.
        }
    }
}
