using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class LibraryByArtistView : UserControl
{
    // Card under the pointer. Set by the tunnel handler on right-press-down so
    // that, if this press opens the grid's shared context menu, the command
    // handlers target the right concrete card. Overwritten on the next right press.
    private ArtistCardViewModel? _contextCard;

    public LibraryByArtistView()
    {
        InitializeComponent();
        // Tunnel so a right click reports the card under the pointer before the
        // context menu opens.
        ArtistItems.AddHandler(InputElement.PointerPressedEvent, ArtistItems_PointerPressedTunnel,
            RoutingStrategies.Tunnel);
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    private void ArtistItems_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        // Left and middle presses return here, so they never change _contextCard or the selection.
        if (!e.GetCurrentPoint(ArtistItems).Properties.IsRightButtonPressed)
        {
            return;
        }

        // The search includes the source itself, so a press landing directly on a card's Border
        // still resolves. A right press outside any card sets _contextCard to null, so a previous
        // card is never reused.
        var border = (e.Source as global::Avalonia.Visual)?.FindAncestorOfType<Border>(true);
        _contextCard = border?.DataContext as ArtistCardViewModel;

        // Right-clicking a card that isn't already part of a multi-selection selects just
        // that card, so the opened menu's commands act on the artist the user meant.
        if (_contextCard is not null && DataContext is MainWindowViewModel vm)
        {
            ArtistGridViewModel grid = vm.Library.ArtistGrid;
            // A card already in the selection leaves the whole multi-selection intact, so a right
            // click inside it keeps every selected artist in scope.
            if (!grid.SelectedArtists.Contains(_contextCard))
            {
                grid.UpdateSelectedArtists([_contextCard]);
            }
        }
    }

    private void ArtistContextMenu_Closed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Drop the per-right-click artist scope once the bulk menu closes — deferred so
        // the menu-item command has already read ContextArtists when it actually runs.
        // The reference guard keeps a rapid reopen (whose Opening handler has already
        // published a fresh scope) from being clobbered by THIS stale cleanup post.
        IReadOnlyList<ArtistCardViewModel>? snapshot = vm.Library.ContextArtists;
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(vm.Library.ContextArtists, snapshot))
            {
                vm.Library.ContextArtists = null;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A non-empty bulk scope takes precedence, and only its first card is passed on. An empty list
    /// counts as no scope, so the right-clicked card is used instead, which may be null.
    /// </summary>
    private ArtistCardViewModel? ContextTarget() => Vm?.Library.ContextArtists is { Count: > 0 } all
        ? all[0]
        : _contextCard;

    // Awaits the menu-item command inside a try/catch so a failing command
    // doesn't propagate to the UI thread and tear the process down.
    private async Task RunArtistCommandAsync(
        Func<LibraryViewModel, ArtistCardViewModel, Task> run)
    {
        try
        {
            if (Vm is { } vm)
            {
                ArtistCardViewModel? target = ContextTarget();
                if (target is not null)
                {
                    await run(vm.Library, target);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The returned task is discarded. RunArtistCommandAsync catches a command failure itself, so
    /// nothing is left to observe.
    /// </summary>
    private void ArtistPlayNow_Click(object? sender, RoutedEventArgs e) =>
        _ = RunArtistCommandAsync((library, card) => library.PlayNowArtistCommand.ExecuteAsync(card));

    private void ArtistPlayNext_Click(object? sender, RoutedEventArgs e) =>
        _ = RunArtistCommandAsync((library, card) => library.PlayNextArtistCommand.ExecuteAsync(card));

    private void ArtistQueue_Click(object? sender, RoutedEventArgs e) =>
        _ = RunArtistCommandAsync((library, card) => library.QueueArtistCommand.ExecuteAsync(card));

    private void ArtistEnrich_Click(object? sender, RoutedEventArgs e) =>
        _ = RunArtistCommandAsync((library, card) => library.EnrichArtistCommand.ExecuteAsync(card));

    private void ArtistRescan_Click(object? sender, RoutedEventArgs e) =>
        _ = RunArtistCommandAsync((library, card) => library.RescanArtistCommand.ExecuteAsync(card));

    private void ArtistRename_Click(object? sender, RoutedEventArgs e) =>
        _ = RunArtistCommandAsync((library, card) => library.RenameArtistCommand.ExecuteAsync(card));

    private void ArtistRemove_Click(object? sender, RoutedEventArgs e) =>
        _ = RunArtistCommandAsync((library, card) => library.RemoveArtistCommand.ExecuteAsync(card));

    private void ArtistCompilation_Click(object? sender, RoutedEventArgs e) =>
        _ = RunArtistCommandAsync((library, card) => library.CreateArtistCompilationCommand.ExecuteAsync(card));

    // Opens the artist details for the targeted card.
    private void ArtistDetails_Click(object? sender, RoutedEventArgs e)
    {
        // This command runs synchronously through Execute, so it doesn't go through
        // RunArtistCommandAsync.
        if (Vm is { } vm)
        {
            ArtistCardViewModel? target = ContextTarget();
            if (target is not null)
            {
                vm.Library.ViewArtistDetailsCommand.Execute(target);
            }
        }
    }

    private void ArtistCard_DoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // Any sender, card or view model of another type makes the double tap a no-op.
            if (sender is not Border border
                || border.DataContext is not ArtistCardViewModel card
                || DataContext is not MainWindowViewModel vm)
            {
                return;
            }

            vm.Library.ArtistGrid.SelectArtistCommand.Execute(card);
        }
        catch (Exception)
        {
        }
    }

    private void ArtistCard_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            if (sender is not Border border
                || border.DataContext is not ArtistCardViewModel card
                || DataContext is not MainWindowViewModel vm)
            {
                return;
            }

            // Button state doesn't depend on the reference visual, so null (top level) is enough.
            // Only Ctrl+left toggles selection here. A plain left press changes nothing in this
            // handler.
            PointerPointProperties properties = e.GetCurrentPoint(null).Properties;
            if (properties.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                vm.Library.ArtistGrid.ToggleSelectArtistCommand.Execute(card);
            }
        }
        catch (Exception)
        {
        }
    }
}
