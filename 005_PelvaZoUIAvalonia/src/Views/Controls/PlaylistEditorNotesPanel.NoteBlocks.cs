/*
 * Builds, in code, the visual trees for the notes panel's items: plain bullet lines and bordered
 * note cards. Each control binds by property name through reflection to whatever object becomes
 * its DataContext. Brushes come from resource lookups, so they follow theme changes. A note card
 * nests an ItemsControl whose hint entries come from the hint builder below.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistEditorNotesPanel : UserControl
{
    /// <summary>
    /// Returns a fresh text line for one bullet. The binding has no path, so it shows the item
    /// itself: a string item "Trim silence" renders as "• Trim silence".
    /// </summary>
    private static Control BuildBulletItem()
    {
        var textBlock = new TextBlock();
        // GetResourceObservable resolves the brush again whenever the resource changes, unlike a
        // one-time lookup.
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("AppTextSecondaryBrush"));
        textBlock.Margin = new Thickness(0d, 0d, 0d, 4d);
        textBlock.TextWrapping = TextWrapping.Wrap;
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding { StringFormat = "• {0}" });
        return textBlock;
    }

    /// <summary>
    /// Builds one note card: a padded, rounded Border holding a vertical stack of timestamp,
    /// status, description, hint list and message, in that order. Every text comes from a
    /// same-named property on the item's DataContext.
    /// </summary>
    private static Control BuildNoteBlock()
    {
        var border = new Border();
        border.Margin = new Thickness(0d, 0d, 0d, 8d);
        border.Padding = new Thickness(8d, 8d, 8d, 8d);
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("AppSurfaceElevatedBrush"));
        border.CornerRadius = new CornerRadius(4d, 4d, 4d, 4d);

        var stackPanel = new StackPanel();
        border.Child = stackPanel;

        var generatedAtText = new TextBlock();
        stackPanel.Children.Add(generatedAtText);
        generatedAtText.Bind(TextBlock.ForegroundProperty, generatedAtText.GetResourceObservable("AppTextPrimaryBrush"));
        generatedAtText.FontWeight = FontWeight.SemiBold;
        generatedAtText.Bind(TextBlock.TextProperty, new ReflectionBinding("GeneratedAtDisplay"));

        var statusText = new TextBlock();
        stackPanel.Children.Add(statusText);
        statusText.Margin = new Thickness(0d, 2d, 0d, 0d);
        statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("AppTextSecondaryBrush"));
        statusText.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusDisplay"));

        var descriptionText = new TextBlock();
        stackPanel.Children.Add(descriptionText);
        descriptionText.Margin = new Thickness(0d, 4d, 0d, 0d);
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("AppTextPrimaryBrush"));
        descriptionText.Bind(TextBlock.TextProperty, new ReflectionBinding("Description"));
        descriptionText.TextWrapping = TextWrapping.Wrap;

        var hintsControl = new ItemsControl();
        stackPanel.Children.Add(hintsControl);
        hintsControl.Margin = new Thickness(0d, 4d, 0d, 0d);
        hintsControl.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Hints"));
        // Each hint gets a new TextBlock from BuildHintItem. The template's item and parameters
        // are ignored, because the binding inside supplies the text.
        hintsControl.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildHintItem());

        var messageText = new TextBlock();
        stackPanel.Children.Add(messageText);
        messageText.Margin = new Thickness(0d, 4d, 0d, 0d);
        messageText.Bind(TextBlock.ForegroundProperty, messageText.GetResourceObservable("AppTextMutedBrush"));
        messageText.FontSize = 11d;
        messageText.Bind(TextBlock.TextProperty, new ReflectionBinding("Message"));
        messageText.TextWrapping = TextWrapping.Wrap;

        return border;
    }

    /// <summary>
    /// Works like BuildBulletItem, but with a 2-unit bottom gap instead of 4, for tighter lines
    /// inside a card.
    /// </summary>
    private static Control BuildHintItem()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("AppTextSecondaryBrush"));
        textBlock.TextWrapping = TextWrapping.Wrap;
        textBlock.Margin = new Thickness(0d, 0d, 0d, 2d);
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding { StringFormat = "• {0}" });
        return textBlock;
    }
}
