/*
 * Playlist generator dialog that restores and saves its window state through an optional service,
 * then fits itself onto the current screen. Restoring runs before fitting, so saved geometry
 * cannot leave the window taller than, or hanging below, the working area. After loading it asks
 * its view model for suggestions, and it closes when that view model reports a generated playlist.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using PelvaZo.UI.Avalonia.Services;
using PelvaZo.UI.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.Avalonia.Views;

public partial class PlaylistGeneratorDialog : Window
{
    public PlaylistGeneratorDialog()
    {
        InitializeComponent();

        var ws = App.Services?.GetService<WindowStateService>();
        Opened += (_, _) =>
        {
            ws?.RestoreState(this);
            FitToScreen();
        };
        Closing += (_, _) => ws?.SaveState(this);

        Loaded += async (_, _) =>
        {
            if (DataContext is PlaylistGeneratorViewModel vm)
                await vm.LoadSuggestionsAsync();
        };
    }

    public static void FitToWorkArea(Window window, double workAreaHeight, double titleBarHeight)
    {
        var availableHeight = workAreaHeight - titleBarHeight;
        // MinHeight drops too, since Height cannot be set below it.
        window.MinHeight = Math.Min(window.MinHeight, availableHeight);
        window.Height = Math.Min(window.Height, availableHeight);
    }

    private void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this);
        if (screen is null)
            return;

        var workArea = screen.WorkingArea;
        // Without a frame size, 32 is assumed for the title bar.
        var titleBarHeight = FrameSize is { } frameSize ? Math.Max(0, frameSize.Height - ClientSize.Height) : 32;
        // The working area is in physical pixels, so dividing by scaling gives device-independent
        // units: 2160 at scale 2 gives 1080.
        FitToWorkArea(this, workArea.Height / screen.Scaling, titleBarHeight);

        // Example at scale 1: Y 100, height 1000 plus a 32 title bar gives bottom 1132; with
        // work-area bottom 1080 the window moves up 52, never above the work-area top.
        var bottom = Position.Y + (int)Math.Ceiling((Height + titleBarHeight) * screen.Scaling);
        if (bottom > workArea.Bottom)
            Position = new global::Avalonia.PixelPoint(
                Position.X,
                Math.Max(workArea.Y, Position.Y - (bottom - workArea.Bottom)));
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is PlaylistGeneratorViewModel vm)
        {
            vm.PlaylistGenerated += (_, _) => Close();
        }
    }
}
