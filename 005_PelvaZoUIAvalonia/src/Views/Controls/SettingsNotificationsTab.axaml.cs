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
    public class SettingsNotificationsTab : global::Avalonia.Controls.UserControl
    {
        public SettingsNotificationsTab()
        {
            InitializeComponent(true);
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
