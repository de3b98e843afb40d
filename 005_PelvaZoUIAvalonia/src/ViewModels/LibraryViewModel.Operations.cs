/*
 * Handles playlist-generation results and progress for the library view, and reads one stored user
 * preference. A completion result is moved onto the UI thread. There it clears the progress state,
 * shows a notification and reloads the playlist if that playlist is the one on screen. Progress
 * reports set either a bounded progress bar or the default indeterminate one. The preference
 * loader opens its own short-lived context, reads the lowest-Id preference row and returns false
 * when no row exists or anything throws.
 */
using Avalonia.Threading;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LibraryViewModel
{
    // ── Playlist Generation ─────────────────────────────────────────

    private void OnPlaylistGenerationCompleted(PlaylistGenerationCompleted result)
    {
        // The handler runs on the UI thread because it sets bound properties and awaits a reload.
        // The returned task is not awaited, so the caller returns straight away.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            IsPlaylistGenerating = false;
            PlaylistGenerationStatusText = string.Empty;
            ResetPlaylistGenerationProgress();

            // A success with an OutcomeMessage shows that message as a warning, and a success
            // without one is reported as a success. A failure shows ErrorMessage as an error. For
            // example, a playlist named Mix with 20 tracks and no outcome message gives "Playlist
            // generated: Mix (20 tracks)".
            _notifications.Show(
                result.Succeeded
                    ? result.OutcomeMessage ?? $"Playlist generated: {result.PlaylistName} ({result.TrackCount} tracks)"
                    : "Playlist generation failed: " + result.ErrorMessage,
                result.Succeeded
                    ? result.OutcomeMessage is null ? NotificationType.Success : NotificationType.Warning
                    : NotificationType.Error,
                durationMs: 5000);

            // The reload happens only when the generated playlist is the one currently loaded. The
            // outcome message is written to the status line after the reload has finished.
            if (result.Succeeded && _currentLoadedPlaylistId == result.PlaylistId)
            {
                await LoadPlaylistAsync(result.PlaylistId);
                if (result.OutcomeMessage is not null)
                    StatusMessage = result.OutcomeMessage;
            }
        });
    }

    /// <summary>
    /// This is true only while a generation is running and that generation targets this playlist
    /// id.
    /// </summary>
    private bool IsGeneratingCurrentPlaylist(int playlistId)
        => IsPlaylistGenerating && _generationService.ActivePlaylistId == playlistId;

    private string BuildPlaylistGenerationStatusMessage(int visibleTrackCount)
    {
        var progressMessage = _generationService.CurrentProgress?.Message
            ?? "Generating playlist...";

        // A count of zero or less gives the progress message alone.
        if (visibleTrackCount <= 0)
            return progressMessage;

        // N0 adds group separators and "s" is dropped only for exactly one track. For example, 1
        // gives "1 track currently shown" and 1234 gives "1,234 tracks currently shown" in an
        // English culture.
        return $"Generating playlist — {visibleTrackCount:N0} track{(visibleTrackCount == 1 ? string.Empty : "s")} currently shown. {progressMessage}";
    }

    private void ApplyPlaylistGenerationProgress(
        PelvaZo.Domain.Interfaces.PlaylistGenerationProgress progress)
    {
        PlaylistGenerationStatusText = progress.Message;
        if (progress.IsDeterminate)
        {
            IsPlaylistGenerationProgressIndeterminate = false;
            // This relies on IsDeterminate meaning that both Current and Total have values.
            // Current is clamped to Total, so with Current 120 and Total 100 the bar shows 100 of
            // 100.
            PlaylistGenerationProgressCurrent = Math.Min(progress.Current!.Value, progress.Total!.Value);
            PlaylistGenerationProgressTotal = progress.Total.Value;
        }
        else
        {
            ResetPlaylistGenerationProgress();
        }
    }

    private void ResetPlaylistGenerationProgress()
    {
        // These are the defaults: indeterminate, at 0 of 100.
        IsPlaylistGenerationProgressIndeterminate = true;
        PlaylistGenerationProgressCurrent = 0;
        PlaylistGenerationProgressTotal = 100;
    }

    // ── Write-to-files preference ───────────────────────────────────

    private async Task<bool> LoadWriteToFilePrefAsync(CancellationToken ct)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Ordering by Id picks the same row every time when several exist. AsNoTracking is
            // used because the row is only read.
            var pref = await ctx.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
            return pref?.WriteEnrichedMetadataToFiles ?? false;
        }
        catch { /* preference loading is best-effort */ }

        // Any exception, cancellation included, falls through to here and yields false.
        return false;
    }

    // ── Background enrichment ───────────────────────────────────────

    private bool CanReviewPendingEnrichments() => !IsReviewPendingLaunchInProgress;
}
