/*
 * Connects the player bar's seek slider to the playback view model, so that dragging shows a
 * preview position and only finishing the drag seeks. The constructor attaches a
 * SeekSliderInteraction, which looks up the view model through the DataContext on every call. A
 * press starts a drag, and value changes feed the preview while it lasts. Release or lost capture
 * completes the drag once. Arrow, page, Home and End keys that the slider handled commit directly.
 * A commit the view model rejects snaps the slider back to the playing position.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Controls;

/// <summary>
/// The player bar: previous, play/pause and next, the playing track, the visualizer and waveform
/// the settings turn on, the seek slider and the volume.
/// </summary>
public partial class PlaybackControls : UserControl
{
    public PlaybackControls()
    {
        InitializeComponent();
        // The lambda reads DataContext on each call, so a later DataContext change is picked up;
        // while no MainWindowViewModel is set, every handler does nothing.
        SeekSliderInteraction.Attach(SeekSlider, () => (DataContext as MainWindowViewModel)?.Playback);
    }
}

internal sealed class SeekSliderInteraction
{
    private readonly Slider _slider;
    private readonly Func<PlaybackControlsViewModel?> _player;
    /// <summary>
    /// True from a press that began a drag until that drag is completed, so the drag commits only
    /// once.
    /// </summary>
    private bool _pointerActive;

    private SeekSliderInteraction(Slider slider, Func<PlaybackControlsViewModel?> player)
    {
        _slider = slider;
        _player = player;
        // handledEventsToo lets these handlers run even when the slider's own parts have already
        // marked the event handled.
        slider.AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnPointerPressed),
            handledEventsToo: true);
        slider.AddHandler(
            UIElement.PreviewMouseLeftButtonUpEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnPointerReleased),
            handledEventsToo: true);
        slider.AddHandler(
            System.Windows.Input.Mouse.LostMouseCaptureEvent,
            new System.Windows.Input.MouseEventHandler(OnLostMouseCapture),
            handledEventsToo: true);
        slider.AddHandler(
            System.Windows.Input.Keyboard.KeyDownEvent,
            new System.Windows.Input.KeyEventHandler(OnKeyDown),
            handledEventsToo: true);
        slider.ValueChanged += OnValueChanged;
    }

    public static void Attach(Slider slider, Func<PlaybackControlsViewModel?> player)
    {
        // The instance is not stored; the handlers registered on the slider keep it reachable.
        _ = new SeekSliderInteraction(slider, player);
    }

    private void OnPointerPressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Presses are ignored when Maximum is zero or below, or when no view model is reachable.
        if (_slider.Maximum <= 0 || _player() is not { } player)
        {
            return;
        }

        player.BeginSeekDrag();
        _pointerActive = true;
        player.UpdateDragPreview(_slider.Value);

        // When the slider's parts already handled the press, capturing the mouse makes sure the
        // release still reaches OnPointerReleased.
        if (e.Handled)
        {
            _slider.CaptureMouse();
        }
    }

    private void OnPointerReleased(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CompletePointerSeek();
        if (_slider.IsMouseCaptured)
        {
            _slider.ReleaseMouseCapture();
        }
    }

    private void OnLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Capture moving to the slider or one of its children stays within the same drag, so it
        // does not end it.
        if (System.Windows.Input.Mouse.Captured is System.Windows.Media.Visual captured
            && (ReferenceEquals(captured, _slider) || _slider.IsAncestorOf(captured)))
        {
            return;
        }

        CompletePointerSeek();
    }

    private void CompletePointerSeek()
    {
        if (!_pointerActive)
        {
            return;
        }

        // Clearing the flag first makes a second completion, from release and then lost capture, a
        // no-op.
        _pointerActive = false;
        Commit();
    }

    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Commits only navigation keys the slider itself handled while no pointer drag is active,
        // for example Left after the slider has stepped its value.
        if ((_pointerActive || !e.Handled)
            || e.Key is not System.Windows.Input.Key.Left and not System.Windows.Input.Key.Right
                and not System.Windows.Input.Key.Up and not System.Windows.Input.Key.Down
                and not System.Windows.Input.Key.PageUp and not System.Windows.Input.Key.PageDown
                and not System.Windows.Input.Key.Home and not System.Windows.Input.Key.End)
        {
            return;
        }

        Commit();
    }

    private void Commit()
    {
        if (_player() is { } player && !player.CommitSeekDrag(_slider.Value))
        {
            // SetCurrentValue snaps back to the current position without replacing any binding on
            // Value.
            _slider.SetCurrentValue(Slider.ValueProperty, player.NowPlaying.PositionSeconds);
        }
    }

    private void OnValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // Outside a drag, value changes from bindings or keys produce no preview.
        if (_pointerActive)
        {
            _player()?.UpdateDragPreview(e.NewValue);
        }
    }
}
