/*
 * Builds the card shown for each similar track in the track details panel, as plain Avalonia
 * controls with no XAML. Build makes a fixed-width card that copies its Tag from the nearest
 * ItemsControl, then attaches a context menu and stacks a note badge, title, artist and match
 * percentage. Text is bound by name to the card's data item. Each menu item binds its command,
 * parameter and enabled state back through the menu to the card, so the card's Tag and DataContext
 * feed every menu action. Colours come from named theme resources through BindResource.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Linq;
using Avalonia.Data;
using System.Collections;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia;
using System.Collections.Generic;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Controls.Presenters;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace PelvaZo.UI.Avalonia.Views.Controls
{
    public partial class TrackDetailsContentPanel : global::Avalonia.Controls.UserControl
    {
        private partial class SimilarTrackCard
        {
            // Card for one similar track; commands come from the owning ItemsControl's Tag.
            public static object Build(global::System.IServiceProvider serviceProvider)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Width = 160,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                BindResource(card, Border.BackgroundProperty, "AppSurfaceElevatedBrush");
                // Copies the list's Tag onto the card. The menu items read their commands and the
                // WritesEnabled flag from this Tag via PlacementTarget, so without this binding
                // every command path would resolve to nothing.
                card.Bind(Control.TagProperty, new ReflectionBinding("Tag") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });

                var menu = new ContextMenu();
                card.ContextMenu = menu;
                // Setting PlacementTarget to the card lets the menu items' bindings start from the
                // ContextMenu and reach the card's Tag and DataContext.
                menu.PlacementTarget = card;
                menu.Items.Add(CreateMenuItem("▶ Play Now", "PlaySimilarTrackCommand", true));
                menu.Items.Add(CreateMenuItem("⏭ Play Next", "PlayNextSimilarTrackCommand", true));
                menu.Items.Add(CreateMenuItem("+ Add to Queue", "QueueSimilarTrackCommand", true));
                menu.Items.Add(new Separator());
                menu.Items.Add(CreateMenuItem("Add to Playlist…", "AddSimilarTrackToPlaylistCommand", true));
                menu.Items.Add(new Separator());
                // Only this item is created with requiresWrites false, so it stays enabled even
                // when WritesEnabled is false.
                menu.Items.Add(CreateMenuItem("View Track Details…", "ViewSimilarTrackDetailsCommand", false));

                var content = new StackPanel();
                card.Child = content;

                // A corner radius of 36 on a 48-pixel square is more than half a side, so the
                // badge is drawn fully round.
                var iconBorder = new Border
                {
                    CornerRadius = new CornerRadius(36),
                    Width = 48,
                    Height = 48,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                BindResource(iconBorder, Border.BackgroundProperty, "AppNavButtonHoverBrush");
                content.Children.Add(iconBorder);

                var icon = new TextBlock
                {
                    Text = "♪",
                    FontSize = 20,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                BindResource(icon, TextBlock.ForegroundProperty, "AppTextDisabledBrush");
                iconBorder.Child = icon;

                // The card is 160 wide with 12 padding on each side, which leaves 136 pixels for
                // this text. Longer titles are cut with an ellipsis, and the same applies to the
                // artist line below.
                var title = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                title.Bind(TextBlock.TextProperty, new ReflectionBinding("TrackTitle"));
                BindResource(title, TextBlock.ForegroundProperty, "AppTextPrimaryBrush");
                content.Children.Add(title);

                var artist = new TextBlock
                {
                    FontSize = 10,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                artist.Bind(TextBlock.TextProperty, new ReflectionBinding("ArtistName"));
                BindResource(artist, TextBlock.ForegroundProperty, "AppTextMutedBrush");
                content.Children.Add(artist);

                var similarity = new TextBlock
                {
                    FontSize = 10,
                    TextAlignment = TextAlignment.Center
                };
                // F0 rounds to a whole number, so a Similarity of 87.6 is shown as "88% match".
                similarity.Bind(TextBlock.TextProperty, new ReflectionBinding("Similarity") { StringFormat = "{0:F0}% match" });
                BindResource(similarity, TextBlock.ForegroundProperty, "AppAccentBrush");
                content.Children.Add(similarity);

                return card;
            }

            /// <summary>
            /// Returns a menu item whose command is looked up by name on the card's Tag. When
            /// requiresWrites is true, the item is also enabled only while the Tag's WritesEnabled
            /// is true. The command always receives the card's DataContext, which is the
            /// similar-track item, as its parameter.
            /// </summary>
            private static MenuItem CreateMenuItem(string header, string commandName, bool requiresWrites)
            {
                var item = new MenuItem { Header = header };
                item.Bind(MenuItem.CommandProperty, FromContextMenu("PlacementTarget.Tag." + commandName));
                if (requiresWrites)
                {
                    item.Bind(InputElement.IsEnabledProperty, FromContextMenu("PlacementTarget.Tag.WritesEnabled"));
                }
                item.Bind(MenuItem.CommandParameterProperty, FromContextMenu("PlacementTarget.DataContext"));
                return item;
            }

            /// <summary>
            /// Resolves the path starting from the ContextMenu that contains the item, so paths
            /// beginning with PlacementTarget reach the card the menu was opened on.
            /// </summary>
            private static ReflectionBinding FromContextMenu(string path)
            {
                return new ReflectionBinding(path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ContextMenu)
                    }
                };
            }

            /// <summary>
            /// Binds to the resource observable rather than reading the value once, so a later
            /// change to the resource under this key reaches the control.
            /// </summary>
            private static void BindResource(Control target, AvaloniaProperty property, string key)
            {
                target.Bind(property, target.GetResourceObservable(key));
            }
        }
    }
}
