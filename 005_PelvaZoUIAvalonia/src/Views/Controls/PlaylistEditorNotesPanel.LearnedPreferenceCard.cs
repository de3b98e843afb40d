/*
 * Builds, entirely in code, one card for a learned preference: a header with dimension and
 * confidence, two signal lines, a current-to-suggested weight row, the change, provenance,
 * explanation and activity text, then Apply and Reject buttons. Every text value is a
 * ReflectionBinding, resolved by property name at runtime against whatever DataContext the card
 * inherits, so a misspelled path shows nothing instead of failing to compile. Colours come from
 * resource lookups rather than fixed brushes. The two buttons look past the item's DataContext to
 * an ancestor control's commands and pass along the item's Id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistEditorNotesPanel : UserControl
{
    /// <summary>
    /// Static and stateless, so each call returns a fresh, independent tree; it never sets a
    /// DataContext, so the caller or the host item must supply one with the bound properties.
    /// </summary>
    private static Control BuildLearnedPreferenceCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10, 10, 10, 10)
        };
        // GetResourceObservable keeps the brush tied to the resource key, so the background
        // updates if that resource changes instead of being fixed at build time.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("AppSurfaceElevatedBrush"));
        card.CornerRadius = new CornerRadius(4);

        var content = new StackPanel();
        card.Child = content;

        // Header row: dimension on the left, confidence on the right, sharing one line.
        var header = new DockPanel();
        content.Children.Add(header);

        var dimensionText = new TextBlock();
        header.Children.Add(dimensionText);
        DockPanel.SetDock(dimensionText, Dock.Left);
        dimensionText.Bind(TextBlock.ForegroundProperty, dimensionText.GetResourceObservable("AppTextPrimaryBrush"));
        dimensionText.FontWeight = FontWeight.SemiBold;
        dimensionText.Bind(TextBlock.TextProperty, new ReflectionBinding("DimensionDisplay"));

        var confidenceText = new TextBlock();
        header.Children.Add(confidenceText);
        DockPanel.SetDock(confidenceText, Dock.Right);
        confidenceText.Bind(TextBlock.ForegroundProperty, confidenceText.GetResourceObservable("AppTextMutedBrush"));
        confidenceText.FontSize = 11;
        confidenceText.Bind(TextBlock.TextProperty, new ReflectionBinding("ConfidenceDisplay"));
        // DockPanel fills its last child by default, so the confidence text gets all remaining
        // width despite Dock.Right; right alignment is what pushes the text to the card's right
        // edge.
        confidenceText.HorizontalAlignment = HorizontalAlignment.Right;

        var signalText = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
        content.Children.Add(signalText);
        signalText.Bind(TextBlock.ForegroundProperty, signalText.GetResourceObservable("AppTextSecondaryBrush"));
        signalText.Bind(TextBlock.TextProperty, new ReflectionBinding("SignalDisplay"));

        var signalSummaryText = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
        content.Children.Add(signalSummaryText);
        signalSummaryText.Bind(TextBlock.ForegroundProperty, signalSummaryText.GetResourceObservable("AppTextMutedBrush"));
        signalSummaryText.FontSize = 11;
        signalSummaryText.Bind(TextBlock.TextProperty, new ReflectionBinding("SignalSummaryDisplay"));

        // Four inline pieces read as "Current: X  →  Suggested: Y", where X and Y are the two
        // bound weight strings and the labels are fixed text.
        var weightRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        content.Children.Add(weightRow);

        var currentLabel = new TextBlock { Text = "Current: " };
        weightRow.Children.Add(currentLabel);
        currentLabel.Bind(TextBlock.ForegroundProperty, currentLabel.GetResourceObservable("AppTextPrimaryBrush"));

        var currentWeightText = new TextBlock();
        weightRow.Children.Add(currentWeightText);
        currentWeightText.Bind(TextBlock.TextProperty, new ReflectionBinding("CurrentWeightDisplay"));
        currentWeightText.Bind(TextBlock.ForegroundProperty, currentWeightText.GetResourceObservable("AppTextPrimaryBrush"));

        var suggestedLabel = new TextBlock { Text = "  →  Suggested: " };
        weightRow.Children.Add(suggestedLabel);
        suggestedLabel.Bind(TextBlock.ForegroundProperty, suggestedLabel.GetResourceObservable("AppTextPrimaryBrush"));

        var suggestedWeightText = new TextBlock();
        weightRow.Children.Add(suggestedWeightText);
        suggestedWeightText.Bind(TextBlock.TextProperty, new ReflectionBinding("SuggestedWeightDisplay"));
        suggestedWeightText.Bind(TextBlock.ForegroundProperty, suggestedWeightText.GetResourceObservable("AppTextPrimaryBrush"));

        var deltaText = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
        content.Children.Add(deltaText);
        deltaText.Bind(TextBlock.ForegroundProperty, deltaText.GetResourceObservable("AppTextSecondaryBrush"));
        // StringFormat wraps the bound value, so a WeightDeltaDisplay of "+0.2" shows as
        // "Suggested change: +0.2".
        deltaText.Bind(TextBlock.TextProperty, new ReflectionBinding("WeightDeltaDisplay") { StringFormat = "Suggested change: {0}" });

        var provenanceText = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
        content.Children.Add(provenanceText);
        provenanceText.Bind(TextBlock.ForegroundProperty, provenanceText.GetResourceObservable("AppTextMutedBrush"));
        provenanceText.FontSize = 11;
        provenanceText.Bind(TextBlock.TextProperty, new ReflectionBinding("ProvenanceDisplay"));

        var explanationText = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
        content.Children.Add(explanationText);
        explanationText.Bind(TextBlock.ForegroundProperty, explanationText.GetResourceObservable("AppTextMutedBrush"));
        explanationText.Bind(TextBlock.TextProperty, new ReflectionBinding("ExplanationText"));
        // Only the explanation wraps; the other lines stay on one line each.
        explanationText.TextWrapping = TextWrapping.Wrap;

        var activityText = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
        content.Children.Add(activityText);
        activityText.Bind(TextBlock.ForegroundProperty, activityText.GetResourceObservable("AppTextMutedBrush"));
        activityText.FontSize = 11;
        activityText.Bind(TextBlock.TextProperty, new ReflectionBinding("ActivityDisplay"));

        var actions = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        content.Children.Add(actions);

        var applyButton = new Button { Padding = new Thickness(10, 6, 10, 6) };
        actions.Children.Add(applyButton);
        applyButton.Bind(Button.BackgroundProperty, applyButton.GetResourceObservable("AppAccentBrush"));
        applyButton.Bind(Button.ForegroundProperty, applyButton.GetResourceObservable("AppAccentForegroundBrush"));
        applyButton.BorderThickness = new Thickness(0);
        // The command path starts from the DataContext of the nearest UserControl ancestor, not
        // from the card's own item, because the approve command lives on that ancestor's
        // PlaylistEditor; if the card is hosted under a different UserControl, the path does not
        // resolve and the button has no command.
        applyButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.PlaylistEditor.ApproveLearnedPreferenceCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
        // Id comes from the card's own DataContext, which tells the shared command which
        // preference to approve.
        applyButton.Bind(Button.CommandParameterProperty, new ReflectionBinding("Id"));
        applyButton.Content = new TextBlock { Text = "Apply Suggestion" };

        var rejectButton = new Button { Padding = new Thickness(10, 6, 10, 6) };
        actions.Children.Add(rejectButton);
        rejectButton.Bind(Button.BackgroundProperty, rejectButton.GetResourceObservable("AppNavButtonHoverBrush"));
        rejectButton.Bind(Button.ForegroundProperty, rejectButton.GetResourceObservable("AppTextPrimaryBrush"));
        rejectButton.BorderThickness = new Thickness(0);
        // Mirrors the apply button's lookup; both command paths must keep the same ancestor and
        // PlaylistEditor prefix to resolve.
        rejectButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.PlaylistEditor.RejectLearnedPreferenceCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
        // The same Id goes to reject, so both actions target the same preference.
        rejectButton.Bind(Button.CommandParameterProperty, new ReflectionBinding("Id"));
        rejectButton.Content = new TextBlock { Text = "Reject" };

        // The Border is the card's root; all other elements hang beneath it through the
        // StackPanel.
        return card;
    }
}
