/*
 * Turns pointer and keyboard input on a seek slider into a seek on the player's playback view
 * model. A left press starts a drag on the player, and value changes during the drag go to it as a
 * preview. Release or capture loss commits the value, and keyboard steps commit at once. The
 * player is fetched through the supplied delegate at each use, so it can change with the data
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views.Controls;

internal sealed class SeekSliderInteraction
{
    /// <summary>
    /// The slider whose events drive the seek and whose value is committed.
    /// </summary>
    private readonly Slider _slider;
    private readonly Func<PlaybackControlsViewModel?> _player;
    /// <summary>
    /// True from an accepted left press until release or capture loss; it gates previews and keeps
    /// keyboard seeks out of a drag.
    /// </summary>
    private bool _pointerActive;
    /// <summary>
    /// Set only when a press lands on the bare track, so later moves keep dragging the value.
    /// </summary>
    private Track? _followedTrack;

    private SeekSliderInteraction(Slider slider, Func<PlaybackControlsViewModel?> player)
    {
        _slider = slider;
        _player = player;

        // Tunnel routing lets the drag begin before the slider template reacts to the press, and
        // handledEventsToo keeps these handlers running after the template marks events handled.
        slider.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        slider.AddHandler(InputElement.PointerPressedEvent, MoveIfThePressMissed, RoutingStrategies.Bubble, handledEventsToo: true);
        slider.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        slider.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        slider.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        slider.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);
        slider.ValueChanged += OnValueChanged;
    }

    public static void Attach(Slider slider, Func<PlaybackControlsViewModel?> player)
    {
        // The instance is kept alive only by the handler delegates it registers on the slider.
        new SeekSliderInteraction(slider, player);
    }

    public static PlaybackControlsViewModel? ResolvePlayer(object? dataContext) =>
        dataContext is MainWindowViewModel workspace ? workspace.Playback
        : dataContext as PlaybackControlsViewModel;

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // An empty range (Maximum at or below 0) or a non-left press never starts a drag.
        if (_slider.Maximum <= 0 || !e.GetCurrentPoint(_slider).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var player = _player();
        if (player is null)
        {
            return;
        }

        player.BeginSeekDrag();
        _pointerActive = true;
    }

    private void MoveIfThePressMissed(object? sender, PointerPressedEventArgs e)
    {
        // Runs on bubble, after the template has seen the press, and only when OnPointerPressed
        // started a drag.
        if (!_pointerActive || _slider.GetVisualDescendants().OfType<Track>().FirstOrDefault() is not { Thumb: { } thumb } track)
        {
            return;
        }

        var point = e.GetPosition(track);
        // Presses outside the track or on the thumb are left as they are.
        if (!new Rect(track.Bounds.Size).Contains(point) || thumb.Bounds.Contains(point))
        {
            return;
        }

        // The route is the pressed visual and its ancestors.
        var route = ((e.Source as Visual)?.GetSelfAndVisualAncestors().ToList() ?? []) as List<Visual> ?? [];
        // Presses inside the decrease or increase buttons are left to those buttons.
        if (route.Any(v => ReferenceEquals(v, track.DecreaseButton) || ReferenceEquals(v, track.IncreaseButton)))
        {
            return;
        }

        if (!route.Contains(thumb))
        {
            _followedTrack = track;
        }

        MoveTo(track, point);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        var track = _followedTrack;
        if (track is not null)
        {
            MoveTo(track, e.GetPosition(track));
        }
    }

    private void MoveTo(Track track, Point point)
    {
        double thumb = track.Thumb?.Bounds.Width ?? 0;
        double distance = track.Bounds.Width - thumb;
        if (distance <= 0)
        {
            return;
        }

        // With a 200-wide track and a 20-wide thumb, distance is 180, and X 110 gives (110 - 10) /
        // 180 ≈ 0.556; for a range of 0 to 60 that is about 33.3.
        double fraction = Math.Clamp((point.X - thumb / 2) / distance, 0, 1);
        _slider.SetCurrentValue(
            RangeBase.ValueProperty,
            _slider.Minimum + fraction * (_slider.Maximum - _slider.Minimum));
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        CompletePointerSeek();
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        CompletePointerSeek();
    }

    /// <summary>
    /// Release and capture loss can both arrive; the flag lets only the first one commit.
    /// </summary>
    private void CompletePointerSeek()
    {
        if (!_pointerActive)
        {
            return;
        }

        _pointerActive = false;
        _followedTrack = null;
        Commit();
    }

    private void Commit()
    {
        var player = _player();
        if (player is not null && !player.CommitSeekDrag(_slider.Value))
        {
            // If the player refuses the commit, the slider snaps back to the current playback
            // position.
            _slider.SetCurrentValue(RangeBase.ValueProperty, player.NowPlaying.PositionSeconds);
        }
    }

    private void OnValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_pointerActive)
        {
            _player()?.UpdateDragPreview(e.NewValue);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        bool keyboardSeek = !_pointerActive && e.KeyModifiers == KeyModifiers.None;
        if (keyboardSeek)
        {
            keyboardSeek = e.Key is
                Key.Left or
                Key.Right or
                Key.Up or
                Key.Down or
                Key.Home or
                Key.End or
                Key.PageUp or
                Key.PageDown;
        }

        // Only an unmodified navigation key, outside a drag and already handled by the slider,
        // commits the new value.
        if (!keyboardSeek || !e.Handled)
        {
            return;
        }

        Commit();
    }
}
