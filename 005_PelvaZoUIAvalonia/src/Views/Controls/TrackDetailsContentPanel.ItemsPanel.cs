/*
 * Supplies two helpers for the track details panel: one loads its markup, and one builds an items
 * panel template that wraps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.Views.Controls
{
    public partial class TrackDetailsContentPanel : UserControl
    {
        /// <summary>
        /// Populates the given instance from its associated XAML markup.
        /// </summary>
        static void InitializeComponent(TrackDetailsContentPanel c) => AvaloniaXamlLoader.Load(c);

        /// <summary>
        /// Each use of the template creates a new WrapPanel.
        /// </summary>
        private static FuncTemplate<Panel> CreateWrapItemsPanel() => new FuncTemplate<Panel>(() => new WrapPanel());
    }
}
