/*
 * Sets up a compact player window that wires its seek slider to the player taken from the
 * DataContext. On open it restores the saved window state, or else places itself near the
 * bottom-right corner of the primary screen. It saves its state on closing, and a left-button
 * press on the title bar drags the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.UI.Avalonia.Services;
using PelvaZo.UI.Avalonia.Views.Controls;

namespace PelvaZo.UI.Avalonia.Views;

public partial class MiniPlayerWindow : Window
{
    /// <summary>
    /// Null when App.Services is null or the service is not registered; then nothing is restored or
    /// saved.
    /// </summary>
    private readonly WindowStateService? _windowState;
    private bool _positionRestored;

    public MiniPlayerWindow()
    {
        InitializeComponent();

        // DataContext is read each time the lambda runs, not at construction.
        SeekSliderInteraction.Attach(
            MiniSeekSlider,
            () => SeekSliderInteraction.ResolvePlayer(DataContext));

        _windowState = App.Services?.GetService<WindowStateService>();
        Opened += OnOpened;
        Closing += (_, _) => _windowState?.SaveState(this);
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // False without the service or when restore fails, so the window falls through to corner
        // placement.
        _positionRestored = _windowState?.RestoreState(this) ?? false;

        if (_positionRestored)
        {
            return;
        }

        // Position in the bottom-right corner of the primary screen.
        var screen = Screens.Primary;
        if (screen?.WorkingArea is not { } area)
        {
            return;
        }

        // Width and Height are device-independent and are scaled to pixels. For example, width 300
        // at scaling 1.5 gives 450 px, so X is the area's right edge minus 470 (450 plus the 20 px
        // margin).
        Position = new PixelPoint(
            area.X + area.Width - (int)(Width * screen.Scaling) - 20,
            area.Y + area.Height - (int)(Height * screen.Scaling) - 20);
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
