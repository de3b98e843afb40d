/*
 * Draws a spectrum bar graph straight into the control's render output. Setting `SpectrumData` or
 * resizing invalidates the visual, and `OnRender` averages up to 128 buckets into 40 bars scaled
 * against the frame's own peak.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelvaZo.UI.Views.Controls;

public partial class VisualizerControl : UserControl
{
    public static readonly DependencyProperty SpectrumDataProperty =
        DependencyProperty.Register(
            nameof(SpectrumData),
            typeof(float[]),
            typeof(VisualizerControl),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((VisualizerControl)d).InvalidateVisual()));

    public float[]? SpectrumData
    {
        get => (float[]?)GetValue(SpectrumDataProperty);
        set => SetValue(SpectrumDataProperty, value);
    }

    private const int DisplayBars = 40;
    private const int FftBucketsUsed = 128;

    public VisualizerControl()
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

        var data = SpectrumData;
        if (data is null || data.Length == 0) return;

        // The theme brush is looked up on every render, so a theme change shows up on the next
        // frame; the fallback is only used when the key is missing or isn't a brush.
        var accentSource = TryFindResource("AppAccentBrush") as Brush;
        Brush accentBrush = accentSource ?? Brushes.DodgerBlue;

        int usableBuckets = Math.Min(data.Length, FftBucketsUsed);
        double barW = w / DisplayBars;
        // With 256 values, only 128 are used, giving 3.2 buckets per bar; below 40 values this
        // drops under one.
        double bucketsPerBar = (double)usableBuckets / DisplayBars;

        // Find peak for normalisation — avoids a fixed scale that makes everything tiny
        float peak = 0;
        for (int i = 0; i < usableBuckets; i++)
            if (data[i] > peak) peak = data[i];

        // A peak this close to zero would make `avg / peak` blow up, so near-silent frames draw
        // nothing.
        if (peak < 0.001f) return; // silence

        for (int b = 0; b < DisplayBars; b++)
        {
            int from = (int)(b * bucketsPerBar);
            // The +1 makes neighbouring bars share an edge bucket: bar 0 covers 0..3 and bar 1
            // covers 3..6 at 3.2 per bar. With 20 values (0.5 per bar) every bar still gets at
            // least one bucket.
            int to = Math.Min(usableBuckets, (int)((b + 1) * bucketsPerBar) + 1);

            float avg = 0;
            for (int i = from; i < to; i++) avg += data[i];
            avg /= Math.Max(1, to - from);

            // Normalise to 0..1 relative to peak, then apply slight power for visual contrast
            double normalised = Math.Clamp(avg / peak, 0, 1);
            // The square root lifts quiet bars, so a bar at a quarter of the peak reaches half the
            // height; the 1-pixel floor keeps every bar visible.
            double barH = Math.Max(1, Math.Sqrt(normalised) * h);

            double x = b * barW;
            double y = h - barH;

            dc.DrawRectangle(accentBrush, null, new Rect(x, y, Math.Max(1, barW - 1), barH));
        }
    }
}
