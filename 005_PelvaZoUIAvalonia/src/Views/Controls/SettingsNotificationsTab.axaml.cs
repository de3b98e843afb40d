/*
 * Code-behind for a notifications settings user control, whose constructor loads the layout
 * declared in the paired XAML markup.
 */
#nullable enable
#pragma warning disable CS0105
#pragma warning disable CS0618
#pragma warning disable CS0649
#pragma warning disable CS0169
#pragma warning disable CS8618
#pragma warning disable CS0114
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Styling;
namespace PelvaZo.UI.Avalonia.Views.Controls
{
    /// <summary>
    /// Notifications settings tab.
    /// </summary>
    public partial class SettingsNotificationsTab : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// A public parameterless constructor lets XAML markup create this control.
        /// </summary>
        public SettingsNotificationsTab()
        {
            // Passing true has the generated initializer load the XAML, so child controls exist
            // once construction ends.
            InitializeComponent(true);
        }
    }
}
