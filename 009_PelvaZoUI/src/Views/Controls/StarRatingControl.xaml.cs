using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ShapePath = System.Windows.Shapes.Path;

namespace PelvaZo.UI.Views.Controls;

/// <summary>
/// Five-star rating control where each star is divided into left and right halves,
/// supporting half-star (1-10) rating values with theme-palette coloring.
/// </summary>
public partial class StarRatingControl : UserControl
{
    /// <summary>
    /// Two-way binding by default so a click or right-click pushes the new value back to the bound
    /// source; null means unrated, and any change redraws the stars.
    /// </summary>
    public static readonly DependencyProperty RatingProperty = DependencyProperty.Register(
        nameof(Rating),
        typeof(int?),
        typeof(StarRatingControl),
        new FrameworkPropertyMetadata(default(int?), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRatingChanged));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly),
        typeof(bool),
        typeof(StarRatingControl),
        new PropertyMetadata(false));

    public static readonly DependencyProperty StarSizeOverrideProperty = DependencyProperty.Register(
        nameof(StarSizeOverride),
        typeof(double),
        typeof(StarRatingControl),
        new PropertyMetadata(0.0, OnStarSizeOverrideChanged));

    /// <summary>
    /// Raised only by user clicks and right-clicks, never when Rating is set from a binding or
    /// code, with old and new values so handlers can tell a clear from a change.
    /// </summary>
    public static readonly RoutedEvent RatingChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(RatingChanged),
        RoutingStrategy.Bubble,
        typeof(RoutedPropertyChangedEventHandler<int?>),
        typeof(StarRatingControl));

    private const int StarCount = 5;
    private const double StarSize = 16.0;
    private const double StarSpacing = 2.0;

    /// <summary>
    /// Hover preview; while set it takes precedence over Rating when drawing, and it is reset to
    /// null when the mouse leaves the panel.
    /// </summary>
    private int? _previewRating;

    public StarRatingControl()
    {
        InitializeComponent();
        BuildStars();
    }

    public int? Rating
    {
        get => (int?)GetValue(RatingProperty);
        set => SetValue(RatingProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>
    /// Optional star-size override for context-specific usage.
    /// Default value 16 is used when not set (0 or negative).
    /// </summary>
    public double StarSizeOverride
    {
        get => (double)GetValue(StarSizeOverrideProperty);
        set => SetValue(StarSizeOverrideProperty, value);
    }

    public event RoutedPropertyChangedEventHandler<int?> RatingChanged
    {
        add => AddHandler(RatingChangedEvent, value);
        remove => RemoveHandler(RatingChangedEvent, value);
    }

    /// <summary>
    /// Zero or negative override falls back to 16; for example an override of 24 gives 12-wide hit
    /// zones per half.
    /// </summary>
    private double EffectiveStarSize => StarSizeOverride > 0 ? StarSizeOverride : StarSize;

    private static void OnRatingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StarRatingControl ctrl)
            ctrl.UpdateStarVisuals();
    }

    /// <summary>
    /// Every star's shapes and hit zones are sized when built, so a size change rebuilds all five
    /// instead of resizing them.
    /// </summary>
    private static void OnStarSizeOverrideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StarRatingControl ctrl)
        {
            // Clear before rebuilding, otherwise the panel would hold ten stars and the visual
            // loop would walk all of them.
            ctrl.StarPanel.Children.Clear();
            ctrl.BuildStars();
        }
    }

    /// <summary>
    /// Builds 5 star elements, each with:
    /// - Empty star outline path (1px, theme-muted color, no fill)
    /// - Filled star path (full brush from theme palette)
    /// - Half star path (filled, clipped to the left half)
    /// - Two hit-test zones: left half (lower rating value) and right half (higher rating value)
    /// </summary>
    private void BuildStars()
    {
        double size = EffectiveStarSize;
        for (int i = 0; i < StarCount; i++)
        {
            var starContainer = new Grid
            {
                Width = size,
                Height = size,
                Margin = new Thickness(0, 0, StarSpacing, 0),
                Cursor = Cursors.Hand
            };

            // Empty star outline (1px wide, theme-muted color, no fill)
            var emptyStar = CreateStarPath(size);
            emptyStar.Fill = Brushes.Transparent;
            // Theme lookup can fail before the control is in a resource tree, so a fixed fallback
            // brush keeps the star visible.
            emptyStar.Stroke = GetThemeBrush("AppTextMutedBrush") ?? Brushes.Gray;
            emptyStar.StrokeThickness = 1;
            // Child order (outline, filled, half, then hit zones) is what UpdateStarVisuals
            // indexes by, so adding or reordering children breaks drawing.
            emptyStar.Name = "EmptyStar";
            starContainer.Children.Add(emptyStar);

            // Filled star (full brush color)
            var filledStar = CreateStarPath(size);
            filledStar.Fill = GetThemeBrush("AppAccentBrush") ?? Brushes.Gold;
            filledStar.Opacity = 0;
            filledStar.Name = "FilledStar";
            starContainer.Children.Add(filledStar);

            // Left half star (for odd values: 1-9, shows left half filled)
            var leftHalfStar = CreateStarPath(size);
            leftHalfStar.Fill = GetThemeBrush("AppAccentBrush") ?? Brushes.Gold;
            // Clip to the left half so the half-star shows only the left side; the full path is
            // kept so both fills have the same shape.
            leftHalfStar.Clip = new RectangleGeometry(new Rect(0, 0, size / 2, size));
            leftHalfStar.Opacity = 0;
            leftHalfStar.Name = "HalfStar";
            starContainer.Children.Add(leftHalfStar);

            // Left hit zone (lower rating value for this star)
            var leftHit = new Rectangle
            {
                Fill = Brushes.Transparent,
                Width = size / 2,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Copy the loop variable so each handler captures its own star index.
            int starIndex = i;
            leftHit.MouseEnter += (_, _) => OnStarHover(starIndex, isLeftHalf: true);
            leftHit.MouseLeftButtonDown += (_, _) => OnStarClick(starIndex, isLeftHalf: true);
            // Right-click on any half clears the rating, regardless of which star was pressed.
            leftHit.MouseRightButtonDown += (_, _) => ClearRating();
            starContainer.Children.Add(leftHit);

            // Right hit zone (higher rating value for this star)
            var rightHit = new Rectangle
            {
                Fill = Brushes.Transparent,
                Width = size / 2,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            rightHit.MouseEnter += (_, _) => OnStarHover(starIndex, isLeftHalf: false);
            rightHit.MouseLeftButtonDown += (_, _) => OnStarClick(starIndex, isLeftHalf: false);
            rightHit.MouseRightButtonDown += (_, _) => ClearRating();
            starContainer.Children.Add(rightHit);

            StarPanel.Children.Add(starContainer);
        }

        UpdateStarVisuals();
    }

    private void OnStarHover(int starIndex, bool isLeftHalf)
    {
        if (IsReadOnly) return;
        // Star i maps to 2i+1 on the left half and 2i+2 on the right; for example the third star
        // (i=2) gives 5 or 6, so values range 1 to 10.
        _previewRating = (starIndex * 2) + (isLeftHalf ? 1 : 2);
        UpdateStarVisuals();
    }

    private void OnStarClick(int starIndex, bool isLeftHalf)
    {
        if (IsReadOnly) return;
        var newRating = (starIndex * 2) + (isLeftHalf ? 1 : 2);
        var oldRating = Rating;

        // Clicking the current rating again clears the rating (toggle)
        if (Rating == newRating)
        {
            // SetCurrentValue keeps an existing binding in place; plain SetValue from inside the
            // control would replace it.
            SetCurrentValue(RatingProperty, null);
        }
        else
        {
            SetCurrentValue(RatingProperty, newRating);
        }

        // Keep the preview equal to the new value so the stars do not dim while the mouse is still
        // over them; after a toggle clear, both are null.
        _previewRating = Rating;
        UpdateStarVisuals();
        RaiseEvent(new RoutedPropertyChangedEventArgs<int?>(oldRating, Rating, RatingChangedEvent));
    }

    private void ClearRating()
    {
        if (IsReadOnly) return;
        var oldRating = Rating;
        SetCurrentValue(RatingProperty, null);
        _previewRating = null;
        UpdateStarVisuals();
        RaiseEvent(new RoutedPropertyChangedEventArgs<int?>(oldRating, null, RatingChangedEvent));
    }

    private void StarPanel_MouseLeave(object sender, MouseEventArgs e)
    {
        // Revert to committed rating when hover is removed
        _previewRating = null;
        UpdateStarVisuals();
    }

    /// <summary>
    /// Updates which star shapes are filled based on the preferred rating (hover preview or committed value).
    /// For each star at index i (0-based):
    /// - Full star: rating >= (i+1)*2  → filled star visible, outline in accent color
    /// - Half star: rating == (i+1)*2 - 1 → half star visible (clip), outline in accent color
    /// - Empty star: rating < (i+1)*2 - 1 → outline in muted color, filled/half star hidden
    /// </summary>
    private void UpdateStarVisuals()
    {
        // Zero draws every star empty, which covers both no hover and an unrated value.
        var preferred = _previewRating ?? Rating ?? 0;

        var fillBrush = GetThemeBrush("AppAccentBrush") ?? Brushes.Gold;
        var emptyStrokeBrush = GetThemeBrush("AppTextMutedBrush") ?? Brushes.Gray;

        // Dimmed only when hovering shows a value other than the committed one, so hovering over
        // the current rating draws at full opacity.
        bool isPreview = _previewRating.HasValue && _previewRating != Rating;

        for (int i = 0; i < StarPanel.Children.Count; i++)
        {
            if (!(StarPanel.Children[i] is Grid starContainer)) continue;

            // Star i is full at 2(i+1) or above and half at exactly 2(i+1)-1; for example a rating
            // of 7 gives three full stars, a half fourth and an empty fifth.
            int fullThreshold = (i + 1) * 2;
            int halfThreshold = fullThreshold - 1;

            // Relies on the fixed child order set up in BuildStars; the names leftHalf and
            // rightHalf actually hold the filled star and the half star.
            var emptyStar = starContainer.Children[0] as ShapePath;   // Empty star outline
            var leftHalf = starContainer.Children[1] as ShapePath;    // Filled star
            var rightHalf = starContainer.Children[2] as ShapePath;   // Half star (left half only)

            if (emptyStar == null || leftHalf == null || rightHalf == null) continue;

            // 0.6 opacity marks a hover preview, distinct from the committed rating.
            double fillOpacity = isPreview ? 0.6 : 1.0;

            if (preferred >= fullThreshold)
            {
                // Full star: show filled star, hide half star, accent outline
                leftHalf.Opacity = fillOpacity;
                leftHalf.Fill = fillBrush;
                rightHalf.Opacity = 0;
                emptyStar.Stroke = fillBrush;
            }
            else if (preferred >= halfThreshold)
            {
                // Half star: hide filled star, show clipped half star, accent outline
                leftHalf.Opacity = 0;
                rightHalf.Opacity = fillOpacity;
                rightHalf.Fill = fillBrush;
                emptyStar.Stroke = fillBrush;
            }
            else
            {
                // Empty star: show empty outline only
                leftHalf.Opacity = 0;
                rightHalf.Opacity = 0;
                emptyStar.Stroke = emptyStrokeBrush;
            }
        }
    }

    /// <summary>
    /// Creates a 5-pointed star path centered in a square of the given size,
    /// stretched uniformly to that size.
    /// </summary>
    private static ShapePath CreateStarPath(double size)
    {
        // Outer radius 0.95 of the half-size leaves a small margin; an inner radius of 0.4 sets
        // how deep the points cut in.
        var points = GetStarPoints(size / 2, size / 2, size / 2 * 0.95, size / 2 * 0.4, 5);
        var figure = new PathFigure { StartPoint = points[0], IsClosed = true };
        for (int i = 1; i < points.Length; i++)
        {
            figure.Segments.Add(new LineSegment(points[i], true));
        }
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        var path = new ShapePath
        {
            Data = geometry,
            Stretch = Stretch.Uniform,
            Width = size,
            Height = size
        };
        return path;
    }

    /// <summary>
    /// Computes the vertices of a regular star polygon (alternating outer/inner points).
    /// </summary>
    private static Point[] GetStarPoints(double cx, double cy, double outerRadius, double innerRadius, int numPoints)
    {
        var points = new Point[numPoints * 2];
        // Outer and inner points alternate, so each step is half of 2π/n; for n=5 that is 36
        // degrees between vertices.
        double angleStep = Math.PI / numPoints; // PI/5 for 5-point star
        // Start at -90 degrees because WPF's y axis points down, which puts the first outer point
        // at the top.
        double startAngle = -Math.PI / 2; // Point up

        for (int i = 0; i < numPoints * 2; i++)
        {
            double angle = startAngle + i * angleStep;
            double radius = i % 2 == 0 ? outerRadius : innerRadius;
            points[i] = new Point(
                cx + radius * Math.Cos(angle),
                cy + radius * Math.Sin(angle));
        }

        return points;
    }

    /// <summary>
    /// Resolves a theme brush by resource key.
    /// </summary>
    private Brush? GetThemeBrush(string resourceKey)
    {
        // TryFindResource returns null instead of throwing when the key is missing; callers supply
        // fallbacks.
        return TryFindResource(resourceKey) as Brush;
    }
}
