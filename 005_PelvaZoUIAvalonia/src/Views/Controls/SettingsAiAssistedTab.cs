/*
 * An Avalonia user control with no logic of its own; its constructor only builds the content
 * declared in its paired markup.
 */
#nullable enable
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Metadata;
namespace PelvaZo.UI.Avalonia.Views.Controls
{
    public partial class SettingsAiAssistedTab : global::Avalonia.Controls.UserControl
    {
        public SettingsAiAssistedTab()
        {
            // Runs first so that the controls declared in markup exist before anything else in the
            // constructor touches them.
            InitializeComponent();
        }
    }
}
