/*
 * Builds the visual for one library expansion recommendation entirely in code, as a rounded card
 * with a title row, a stack of detail lines and two action buttons. Each text binds by property
 * name to the card's data context, resolved at runtime through reflection, so a renamed or missing
 * property shows no text. Colours come from resource keys that are observed rather than read once,
 * so brushes follow resource changes. The buttons reach past the item to the enclosing UserControl
 * for their commands and pass the item's Id as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PelvaZo.UI.Avalonia.Views.Controls {
    public partial class PlaylistEditorNotesPanel : UserControl {
        
        private static Control BuildLibraryExpansionRecommendationCard() {
            var card = new Border {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(10, 10, 10, 10),
                CornerRadius = new CornerRadius(4, 4, 4, 4)
            };
            // A plain resource lookup would fix the brush at creation; the observable keeps the
            // background in step if the resource is replaced.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("AppSurfaceElevatedBrush"));

            var content = new StackPanel();
            card.Child = content;

            var header = new DockPanel();
            content.Children.Add(header);

            var title = CreateText("AppTextPrimaryBrush", "TitleDisplay", null, null);
            DockPanel.SetDock(title, Dock.Left);
            title.FontWeight = FontWeight.SemiBold;
            header.Children.Add(title);

            // As the header's last child, this fills the space left by the title, so the right
            // alignment is what pushes it to the far edge.
            var confidence = CreateText("AppTextMutedBrush", "ConfidenceDisplay", null, 11);
            DockPanel.SetDock(confidence, Dock.Right);
            confidence.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(confidence);

            content.Children.Add(CreateText("AppTextSecondaryBrush", "SubtitleDisplay", new Thickness(0, 2, 0, 0), null));
            content.Children.Add(CreateText("AppTextMutedBrush", "RecommendationTypeDisplay", new Thickness(0, 2, 0, 0), 11));
            content.Children.Add(CreateText("AppTextMutedBrush", "SourceBadgeDisplay", new Thickness(0, 2, 0, 0), 11));
            content.Children.Add(CreateText("AppTextSecondaryBrush", "MatchDisplay", new Thickness(0, 4, 0, 0), null));
            content.Children.Add(CreateText("AppTextMutedBrush", "SeedSummary", new Thickness(0, 2, 0, 0), 11));
            content.Children.Add(CreateText("AppTextPrimaryBrush", "SampleDisplay", new Thickness(0, 4, 0, 0), null));
            content.Children.Add(CreateText("AppTextMutedBrush", "ProvenanceDisplay", new Thickness(0, 4, 0, 0), 11));

            // Only the explanation wraps; the other lines stay single-line.
            var explanation = CreateText("AppTextMutedBrush", "ExplanationText", new Thickness(0, 2, 0, 0), null);
            explanation.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(explanation);

            var actions = new StackPanel {
                Margin = new Thickness(0, 8, 0, 0),
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            content.Children.Add(actions);

            var saveText = new TextBlock();
            // The save label is bound so its wording can vary per recommendation, while Dismiss is
            // fixed text.
            saveText.Bind(TextBlock.TextProperty, new ReflectionBinding("SaveActionDisplay"));
            actions.Children.Add(CreateActionButton(
                "AppAccentBrush",
                "AppAccentForegroundBrush",
                "DataContext.PlaylistEditor.SaveLibraryExpansionRecommendationCommand",
                saveText));

            actions.Children.Add(CreateActionButton(
                "AppNavButtonHoverBrush",
                "AppTextPrimaryBrush",
                "DataContext.PlaylistEditor.DismissLibraryExpansionRecommendationCommand",
                new TextBlock { Text = "Dismiss" }));

            return card;
        }

        /// <summary>
        /// A null margin or font size leaves the TextBlock's default, so size 11 marks the smaller,
        /// muted lines.
        /// </summary>
        private static TextBlock CreateText(string foregroundKey, string textPath, Thickness? margin, double? fontSize) {
            var text = new TextBlock();
            if (margin.HasValue) {
                text.Margin = margin.Value;
            }
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(foregroundKey));
            if (fontSize.HasValue) {
                text.FontSize = fontSize.Value;
            }
            text.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
            return text;
        }

        private static Button CreateActionButton(string backgroundKey, string foregroundKey, string commandPath, TextBlock content) {
            var button = new Button {
                Padding = new Thickness(10, 6, 10, 6),
                BorderThickness = new Thickness(0, 0, 0, 0)
            };
            button.Bind(Button.BackgroundProperty, button.GetResourceObservable(backgroundKey));
            button.Bind(Button.ForegroundProperty, button.GetResourceObservable(foregroundKey));
            // The card's own data context is the recommendation, so the command is found on the
            // ancestor UserControl's context, whose PlaylistEditor holds the commands.
            button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath) {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                    AncestorType = typeof(UserControl)
                }
            });
            // This binds against the card's data context, so the command gets the Id of the
            // recommendation this card shows.
            button.Bind(Button.CommandParameterProperty, new ReflectionBinding("Id"));
            button.Content = content;
            return button;
        }
    }
}
