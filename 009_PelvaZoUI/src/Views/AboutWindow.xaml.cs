using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace PelvaZo.UI.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        // Split('+') drops any build suffix, so "1.2.3+abc" shows as "1.2.3"; a missing attribute
        // or value makes the chain yield null and "0.1.0" is shown instead.
        var version = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')[0] ?? "0.1.0";
        VersionText.Text = $"Version {version}";
        CopyrightText.Text = $"© {DateTime.Now.Year} RalviVo LLC. All rights reserved.";

        LibraryList.ItemsSource = (object[])[
            new LibraryEntry("CommunityToolkit.Mvvm", "8.4.0", "MIT"),
            new LibraryEntry("Microsoft.EntityFrameworkCore", "9.0.0", "MIT"),
            new LibraryEntry("Microsoft.EntityFrameworkCore.Sqlite", "9.0.0", "MIT"),
            new LibraryEntry("NAudio", "3.1.0", "MIT"),
            new LibraryEntry("TagLibSharp", "2.3.0", "LGPL-2.1"),
            new LibraryEntry("Serilog", "4.2.0", "Apache-2.0"),
            new LibraryEntry("Serilog.Sinks.File", "6.0.0", "Apache-2.0"),
            new LibraryEntry("Serilog.Extensions.Logging", "8.0.0", "Apache-2.0"),
            new LibraryEntry("Microsoft.Extensions.Hosting", "9.0.0", "MIT"),
            new LibraryEntry("Microsoft.Extensions.Http", "9.0.0", "MIT"),
        ];
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the address to the shell so it opens in the default browser; any
        // failure to launch is ignored.
        try { Process.Start(new ProcessStartInfo("https://support.product.example") { UseShellExecute = true }); }
        catch { }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private record LibraryEntry(string Name, string Version, string License);
}
