/*
 * A modal window asks whether to apply saved playlist filters, review them in the editor or
 * cancel. ShowAsync finds an owner window, shows the warning text and awaits the choice that a
 * button handler passes to Close.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class LegacyTagFilterDialog : Window
{
    public LegacyTagFilterDialog()
    {
        // This must run first because FindControl below only finds controls after the markup is
        // loaded; the ! operators assume each named control exists.
        InitializeComponent();
        Title = "Apply saved playlist filters?";
        this.FindControl<Button>("ApplyButton")!.Content = "Apply Filters";
        this.FindControl<Button>("ReviewButton")!.Content = "Review in Editor";
        this.FindControl<Button>("CancelButton")!.Content = "Cancel";
    }

    public static async Task<LegacyTagFilterChoice> ShowAsync(LegacyTagFilterWarning warning)
    {
        var applicationLifetime = global::Avalonia.Application.Current?.ApplicationLifetime
            as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        // The dialog is parented to the active window if there is one, otherwise to the main
        // window.
        var owner = applicationLifetime?.Windows.FirstOrDefault(window => window.IsActive)
            ?? applicationLifetime?.MainWindow;
        // With no desktop lifetime or no window, no dialog opens and the result is Cancel.
        if (owner == null) return LegacyTagFilterChoice.Cancel;

        var dialog = new LegacyTagFilterDialog();
        dialog.FindControl<TextBlock>("MessageText")!.Text = warning.Message;
        return await dialog.ShowDialog<LegacyTagFilterChoice>(owner);
    }

    private void OnApplyClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The value given to Close is the result awaited by ShowDialog in ShowAsync.
        Close(LegacyTagFilterChoice.ApplyFilters);
    }

    private void OnReviewClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(LegacyTagFilterChoice.ReviewInEditor);
    }

    private void OnCancelClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(LegacyTagFilterChoice.Cancel);
    }
}
