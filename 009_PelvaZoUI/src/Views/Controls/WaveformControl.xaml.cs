/*
 * Renders a vertically centred bar waveform with a play-head. There is one bar per `WaveformData`
 * value, and `Position` (clamped to 0..1) splits them into played and unplayed colours. Changing
 * either property or resizing invalidates the visual.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelvaZo.UI.Views.Controls;

public partial class WaveformControl : UserControl
{
    public static readonly DependencyProperty WaveformDataProperty =
        DependencyProperty.Register(
            nameof(WaveformData),
            typeof(float[]),
            typeof(WaveformControl),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((WaveformControl)d).InvalidateVisual()));

    public static readonly DependencyProperty PositionProperty =
        DependencyProperty.Register(
            nameof(Position),
            typeof(double),
            typeof(WaveformControl),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((WaveformControl)d).InvalidateVisual()));

    public float[]? WaveformData
    {
        get => (float[]?)GetValue(WaveformDataProperty);
        set => SetValue(WaveformDataProperty, value);
    }

    public double Position
    {
        get => (double)GetValue(PositionProperty);
        set => SetValue(PositionProperty, value);
    }

    public WaveformControl()
    {
        InitializeComponent();
        SizeChanged += (_, _) => InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        var data = WaveformData;
        if (data is null || data.Length == 0) return;

        // Theme brushes, falling back to safe defaults.
        Brush playedBrush =
            TryFindResource("AppAccentBrush") as Brush
            ?? Brushes.DodgerBlue;

        Brush unplayedBrush =
            TryFindResource("AppProgressBackgroundBrush") as Brush
            ?? Brushes.DimGray;

        Brush headBrush =
            TryFindResource("AppAccentBrush") as Brush
            ?? Brushes.White;

        // `Position` is a fraction of the width: 0.5 on a 200-pixel control puts the head at x =
        // 100.
        double posPixels = w * Math.Clamp(Position, 0, 1);

        int bars = data.Length;
        double barWidth = w / bars;

        for (int i = 0; i < bars; i++)
        {
            // Values are multiplied straight by the height, so the intended range is 0..1, and the
            // 1-pixel floor keeps silent stretches visible.
            double barH = Math.Max(1, data[i] * h);
            double x = i * barWidth;
            double y = (h - barH) / 2;
            double drawWidth = Math.Max(1, barWidth - 1);

            // A bar counts as played when its centre is at or left of the head. At width 200 with
            // 100 bars and the head at 100, bar 49 (centre 98.5) is played and bar 50 (centre
            // 100.5) is not.
            bool played = (x + drawWidth / 2) <= posPixels;
            Brush brush = played ? playedBrush : unplayedBrush;

            dc.DrawRectangle(brush, null, new Rect(x, y, drawWidth, barH));
        }

        // Play-head line
        var headPen = new Pen(headBrush, 1.5);
        // The head line is drawn last, so it sits on top of the bars.
        dc.DrawLine(headPen, new Point(posPixels, 0), new Point(posPixels, h));
    }
}
