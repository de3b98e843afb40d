using System.ComponentModel;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class LibraryByArtistView
{
    /// <summary>
    /// Publishes the artists the menu acts on (the selection, or the right-clicked card) and fits
    /// the items to their count and to the write and local modes; with no target the menu stays shut.
    /// </summary>
    private void ArtistContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        var vm = Vm;
        IReadOnlyList<ArtistCardViewModel> targets = vm?.Library.ArtistGrid.SelectedArtists is { Count: > 0 } selected
            ? selected.ToArray()
            : _contextCard is { } card ? [card] : [];
        if (vm is null || targets.Count == 0)
        {
            e.Cancel = true;
            return;
        }

        vm.Library.ContextArtists = targets;
        var count = targets.Count;
        var multi = count > 1;

        ArtistPlayNowItem.Header = multi ? $"▶ Play {count} Artists Now" : "▶ Play Now";
        ArtistPlayNextItem.Header = multi ? $"⏭ Play {count} Artists Next" : "⏭ Play Next";
        ArtistQueueItem.Header = multi ? $"+ Queue {count} Artists" : "+ Add to Queue";
        ArtistRemoveItem.Header = multi ? $"🗑 Remove All Tracks by {count} Artists…" : "🗑 Remove All Tracks by Artist…";

        var writable = vm.WritesEnabled;
        var local = vm.IsLocalMode;
        ArtistPlayNowItem.IsEnabled = writable;
        ArtistPlayNextItem.IsEnabled = writable;
        ArtistQueueItem.IsEnabled = writable;
        ArtistCompilationItem.IsEnabled = writable;

        ArtistEnrichItem.IsVisible = local;
        ArtistRescanItem.IsVisible = local;
        ArtistRenameItem.IsVisible = local;
        ArtistRemoveItem.IsVisible = local;
        ArtistSeparatorEnrich.IsVisible = local;
        ArtistSeparatorRemove.IsVisible = local;

        // Details and renaming look at one artist.
        ArtistDetailsItem.IsEnabled = !multi;
        ArtistRenameItem.IsEnabled = !multi;
    }
}
