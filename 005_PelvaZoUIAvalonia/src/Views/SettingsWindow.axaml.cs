using Avalonia.Controls;
using Avalonia.Threading;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// The settings window: the settings tabs over one settings view model. It loads the settings
/// when it opens, closes after a save or a cancel, and asks before dropping unsaved changes.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;
    private SettingsEditSnapshot? _editSnapshot;
    private bool _closePermitted;

    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Closed += (_, _) => vm.FavoritesExport.Dispose();
        vm.Saved += (_, _) =>
        {
            _closePermitted = true;
            Close();
        };
        vm.Cancelled += (_, _) =>
        {
            _closePermitted = true;
            Close();
        };
        Opened += async (_, _) =>
        {
            await _vm.LoadAsync();
            _editSnapshot = new SettingsEditSnapshot(_vm);
        };
        Closing += OnClosing;
    }

    /// <summary>The close decision is made before the first await, so Cancel is set synchronously.</summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closePermitted)
            return;
        if (_vm.IsSaving)
        {
            e.Cancel = true;
            return;
        }

        var typedSecret = new[] { _vm.LastFmApiKey, _vm.LastFmSharedSecret, _vm.GeniusToken, _vm.DiscogsToken, _vm.AcoustIdApiKey, _vm.TheAudioDbApiKey,
                _vm.AnthropicApiKey, _vm.GeminiApiKey, _vm.OpenAiCompatibleApiKey }
            .Any(s => !string.IsNullOrWhiteSpace(s));
        if (!typedSecret && !_vm.IsDirty && _editSnapshot?.HasChanges(_vm) != true)
        {
            _vm.RevertTheme();
            return;
        }

        e.Cancel = true;
        switch (await new UnsavedSettingsDialog().ShowDialog<string?>(this))
        {
            case "save":
                await _vm.SaveCommand.ExecuteAsync(null);
                break;
            case "discard":
                _vm.RevertTheme();
                _closePermitted = true;
                Dispatcher.UIThread.Post(Close);
                break;
        }
    }
}
