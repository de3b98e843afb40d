using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Services;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>Builds the detail dialogs' view models and runs their add-to-playlist flow.</summary>
internal static class DetailDialogFactory
{
    /// <summary>
    /// An artist's details. With no IRemoteModeGate registered the view is treated as local. Unlike
    /// CreateAlbum, the AI summary service is always passed here.
    /// </summary>
    public static ArtistDetailsViewModel CreateArtist(string artistName)
    {
        var services = App.Services;
        // GetService rather than GetRequiredService, because the gate may be absent; an absent
        // gate counts as local mode.
        var remoteGate = services.GetService<IRemoteModeGate>();
        return new ArtistDetailsViewModel(
            artistName,
            services.GetRequiredService<ILibraryBrowseService>(),
            services.GetRequiredService<IAiLibrarySummaryService>(),
            services.GetRequiredService<IQueueService>(),
            services.GetRequiredService<MainWindowViewModel>().Playback,
            services.GetRequiredService<IPlaylistService>(),
            services.GetRequiredService<IDuplicateTrackDetectionService>(),
            services.GetRequiredService<INotificationService>(),
            services.GetRequiredService<ILocalArtworkResolver>(),
            services.GetRequiredService<IArtworkCacheService>(),
            remoteGate is null || !remoteGate.IsRemote,
            services.GetService<IRemoteWriteGate>());
    }

    /// <summary>An album's details; the AI summary service is handed over only in local mode.</summary>
    public static AlbumDetailsViewModel CreateAlbum(string albumTitle, string artistName)
    {
        var services = App.Services;
        // The pattern is true both for a missing gate and for one that reports false, so it gives
        // the same result as the test in CreateArtist.
        var isLocalMode = services.GetService<IRemoteModeGate>() is not { IsRemote: true };
        return new AlbumDetailsViewModel(
            services.GetRequiredService<ILibraryBrowseService>(),
            services.GetRequiredService<ILocalArtworkResolver>(),
            albumTitle,
            artistName,
            isLocalMode ? services.GetRequiredService<IAiLibrarySummaryService>() : null,
            services.GetRequiredService<IQueueService>(),
            services.GetRequiredService<MainWindowViewModel>().Playback,
            services.GetRequiredService<IPlaylistService>(),
            services.GetRequiredService<INotificationService>(),
            services.GetRequiredService<IArtworkCacheService>(),
            isLocalMode,
            services.GetService<IRemoteWriteGate>());
    }

    /// <summary>
    /// Asks for a playlist (or a new one) and adds the recommendation's sample track to it; an
    /// exact duplicate is skipped and a likely one needs confirmation.
    /// </summary>
    public static async Task AddRecommendationToPlaylistAsync(Window owner, SimilarArtistRecommendation rec)
    {
        var services = App.Services;
        var playlistService = services.GetRequiredService<IPlaylistService>();
        var notifications = services.GetRequiredService<INotificationService>();

        var dialog = new AddToPlaylistDialog(await playlistService.GetAllPlaylistsAsync());
        // Only an explicit true continues; cancelling or closing the window gives false or null.
        if (await dialog.ShowDialog<bool?>(owner) != true)
            return;

        int playlistId;
        string playlistName;
        // A typed new name wins over a selected playlist. The duplicate check below runs only for
        // an existing playlist.
        if (!string.IsNullOrWhiteSpace(dialog.NewPlaylistName))
        {
            var created = await playlistService.CreatePlaylistAsync(dialog.NewPlaylistName);
            playlistId = created.Id;
            playlistName = created.Name;
        }
        else if (dialog.SelectedPlaylist is { } selected)
        {
            playlistId = selected.Id;
            playlistName = selected.Name;
            var check = await services.GetRequiredService<IDuplicateTrackDetectionService>()
                .CheckAsync(playlistId, rec.SampleTrackId);
            // A definite duplicate is never added; a three-second notice gives the reason instead.
            if (check.Confidence == DuplicateConfidence.Definite)
            {
                notifications.Show($"Skipped — {check.Reason}", NotificationType.Info, 3000);
                return;
            }
            // A probable duplicate is added only after the user confirms. Any other confidence is
            // added without asking.
            if (check.Confidence == DuplicateConfidence.Probable
                && !await services.GetRequiredService<IConfirmationDialogService>()
                    .ConfirmAsync($"{check.Reason}.\n\nAdd it anyway?", "Possible Duplicate"))
                return;
        }
        else
        {
            // With neither a new name nor a selection, nothing is added and no notice is shown.
            return;
        }

        await playlistService.AddTrackAsync(playlistId, rec.SampleTrackId);
        // The name comes from the stored or selected playlist, not from the text box.
        notifications.Show($"Added to \"{playlistName}\"", NotificationType.Success, 2000);
    }
}
