/*
 * This partial window class builds item templates in code and wires view-model events to UI
 * actions. Double-tapping a track row plays it, and playlist edit and back requests reload data
 * and then switch the library view. Active-track changes scroll the playing row into view, and
 * view-mode changes update the sidebar. Dialogs for dynamic playlists, re-enrichment, enrichment
 * review and artist-name review get their view models from ActivatorUtilities over _services.
 * Handlers that read Vm do so when they fire, but the playlist-edit and generation-completed
 * wiring capture Vm up front and do nothing if it is still null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Avalonia.Services;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Works for any item type with a DisplayName property, because ReflectionBinding looks the
    /// property up by name at runtime.
    /// </summary>
    private static readonly FuncDataTemplate<object> DisplayNameItemTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        return text;
    });

    private static readonly FuncDataTemplate<object> ToastItemTemplate = new((_, _) =>
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            MinWidth = 260,
            MaxWidth = 380
        };
        // The resource observable updates the brush whenever the ToastInfoBrush lookup changes,
        // such as after the border joins the tree or the resources change.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("ToastInfoBrush"));

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        border.Child = panel;

        var icon = new TextBlock();
        panel.Children.Add(icon);
        icon.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeIcon"));
        icon.Bind(TextBlock.ForegroundProperty, icon.GetResourceObservable("AppAccentForegroundBrush"));
        icon.FontSize = 14;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 8, 0);

        var message = new TextBlock();
        panel.Children.Add(message);
        message.Bind(TextBlock.TextProperty, new ReflectionBinding("Message"));
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("AppAccentForegroundBrush"));
        message.FontSize = 12;
        message.VerticalAlignment = VerticalAlignment.Center;
        // Wrapping, together with the border's MaxWidth of 380, lets long messages grow taller
        // instead of wider.
        message.TextWrapping = TextWrapping.Wrap;

        return border;
    });

    private void InitializePlaybackCommands(LibraryViewModel? library)
    {
        // Double-click on a track row → play it
        TrackDataGrid.DoubleTapped += async (_, e) =>
        {
            // An exception thrown inside an async event lambda reaches no caller, so it is logged
            // here.
            try
            {
                // The tap source may be an element inside a cell, so the row and its track are
                // found by walking up the visual tree. The library is read from Vm at tap time.
                if (e.Source is Control src &&
                    src.FindAncestorOfType<DataGridRow>() is { DataContext: TrackViewModel track } &&
                    Vm?.Library is { } lib)
                {
                    await lib.PlayTrackAsync(track);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write("UI._OnTrackDoubleTap", ex);
            }
        };
    }

    private void WirePlaylistEditCallback(IPlaylistService playlistService)
    {
        var viewModel = Vm;
        if (viewModel is null)
            return;

        viewModel.Playlists.PlaylistEditRequested += async (_, id) =>
        {
            // The request carries only an id. If no playlist matches, the editor keeps its
            // previous playlist, but tracks still reload and the view still switches.
            var playlist = (await playlistService.GetAllPlaylistsAsync())
                .FirstOrDefault(p => p.Id == id);
            if (playlist is not null)
                viewModel.PlaylistEditor.LoadPlaylist(playlist);

            // Tracks load after LoadPlaylist so they belong to the newly loaded playlist. The
            // playlist list is refreshed before navigating.
            await viewModel.PlaylistEditor.LoadTracksAsync();
            await viewModel.Playlists.LoadAsync();
            await viewModel.Library.NavigateToViewAsync(LibraryViewMode.PlaylistEditor);
        };

        viewModel.PlaylistEditor.BackRequested += async (_, _) =>
        {
            await viewModel.Playlists.LoadAsync();
            await viewModel.Library.NavigateToViewAsync(LibraryViewMode.Playlists);
        };
    }

    private void SubscribePlaylistGenerationCompleted(
        IPlaylistGenerationBackgroundService generationService,
        IPlaylistService playlistService)
    {
        var viewModel = Vm;
        if (viewModel is null)
            return;

        // The id is captured when the subscription is made, so only a completion for the playlist
        // open at that moment triggers a reload.
        var playlistId = viewModel.PlaylistEditor.PlaylistId;

        void Handler(PlaylistGenerationCompleted result)
        {
            if (result.PlaylistId != playlistId)
                return;

            // The handler unsubscribes on the first matching result, so it runs once. Each
            // settings request adds a new handler.
            generationService.Completed -= Handler;
            // The reload is queued onto the UI thread because it updates view-model state that the
            // UI binds to.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var fresh = (await playlistService.GetAllPlaylistsAsync())
                    .FirstOrDefault(p => p.Id == playlistId);
                if (fresh is not null)
                    viewModel.PlaylistEditor.LoadPlaylist(fresh);
                await viewModel.PlaylistEditor.LoadTracksAsync();
                await viewModel.Playlists.LoadAsync();
            });
        }

        generationService.Completed += Handler;
    }

    private void WireLibraryPlayingTracking(LibraryViewModel? library)
    {
        if (library is not null)
            library.ColumnsAutoDiscovered += (_, _) => RebuildTrackColumns();

        PlaybackController.ActiveTrackChanged += (_, trackId) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The scroll is skipped if the playing track changed again before this posted
                // action ran. For example, a post for track 5 is dropped if track 6 is now
                // playing.
                if (library is not null && library == _followLibrary &&
                    library.TrackActiveSongInLibrary && Vm?.Playback.CurrentPlayingTrackId == trackId)
                {
                    if (library.IsAlbumDetailView)
                    {
                        LibraryAlbumView.ScrollPlayingTrackIntoView(trackId);
                    }
                    else if (library.IsTracksView)
                    {
                        // The grid scrolls by item, so the track's view model is found by id.
                        // Nothing scrolls if the track is not in Tracks.
                        var trackToScroll = library.Tracks.FirstOrDefault(t => t.Id == trackId);
                        if (trackToScroll is not null)
                            TrackDataGrid.ScrollIntoView(trackToScroll, null);
                    }
                }
            });
        };
    }

    private void InitializeSidebarNavigation(LibraryViewModel? library)
    {
        if (library is not null)
        {
            library.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(LibraryViewModel.ActiveViewMode))
                    UpdateSidebarForViewMode(library.ActiveViewMode);
            };
        }
    }

    /// <summary>
    /// Opens the dynamic playlist dialog for a new playlist (the library's request) or for a saved
    /// one's settings (the playlists' and the editor's); the editor reloads when its playlist's
    /// generation completes.
    /// </summary>
    private void WirePlaylistGenerator(MainWindowViewModel viewModel)
    {
        viewModel.Library.GenerateDynamicPlaylistRequested += () => _ = ShowPlaylistGeneratorAsync(null);
        viewModel.Playlists.EditDynamicPlaylistRequested += (_, id) => _ = ShowPlaylistGeneratorAsync(id);
        viewModel.PlaylistEditor.EditDynamicSettingsRequested += (_, id) =>
        {
            // This subscribes before the dialog opens, so a completion raised while the dialog is
            // open is still handled.
            SubscribePlaylistGenerationCompleted(
                _services.GetRequiredService<IPlaylistGenerationBackgroundService>(),
                _services.GetRequiredService<IPlaylistService>());
            _ = ShowPlaylistGeneratorAsync(id);
        };
    }

    private async Task ShowPlaylistGeneratorAsync(int? playlistId)
    {
        // When an id is given, ActivatorUtilities passes it as an extra constructor argument
        // alongside the registered services.
        var generator = playlistId is int id
            ? ActivatorUtilities.CreateInstance<PlaylistGeneratorViewModel>(_services, id)
            : ActivatorUtilities.CreateInstance<PlaylistGeneratorViewModel>(_services);
        await new PlaylistGeneratorDialog { DataContext = generator }.ShowDialog(this);
        // The playlist list reloads after the dialog closes, whatever the dialog's result.
        await Vm!.Playlists.LoadAsync();
    }

    /// <summary>Opens re-enrichment, the review of pending enrichments and the artist-name review for the library.</summary>
    private void WireEnrichmentDialogs(LibraryViewModel library)
    {
        // This one is an event, so each call adds another handler. The next two are assigned, so a
        // later call replaces them.
        library.ReEnrichmentRequested += (ids, label) => new ReEnrichmentDialog(
            ActivatorUtilities.CreateInstance<ReEnrichmentViewModel>(_services, ids, label)).ShowDialog(this);
        library.ReviewEnrichmentRequested = (pending, writeToFile) => new EnrichmentReviewDialog(
            ActivatorUtilities.CreateInstance<EnrichmentReviewViewModel>(_services, pending, writeToFile)).ShowDialog(this);
        library.ArtistNamesReviewRequested = ShowArtistNamesReviewAsync;
    }

    /// <summary>Shows the artist-name review; true when a correction was applied or undone there.</summary>
    private async Task<bool> ShowArtistNamesReviewAsync(string focusArtist)
    {
        var review = ActivatorUtilities.CreateInstance<ArtistNamesViewModel>(_services, focusArtist);
        await review.LoadAsync();
        // Builds a snapshot string of each history entry's id and undo time. A new entry, or a
        // changed LibraryUndoneAt, produces a different string. For example, "3:" changes once
        // entry 3 gets an undo time.
        string Corrections() => string.Join(";", review.History.Select(s => $"{s.Id}:{s.LibraryUndoneAt}"));
        var before = Corrections();
        await new ArtistNamesDialog { DataContext = review }.ShowDialog(this);
        // The result is true only if the snapshot taken after the dialog closes differs from the
        // one taken before it opened.
        return Corrections() != before;
    }
}
