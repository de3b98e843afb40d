/*
 * Adds to LibraryViewModel the queue-refresh hook and the reactions to enrichment-source
 * cooldowns. Both cooldown handlers switch to the Avalonia UI thread with InvokeAsync before they
 * read the queue count, update the status or notify. The returned task isn't awaited, so the event
 * source isn't held up while the UI work runs.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.Services.LocalArtwork;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels
{
    /// <summary>
    /// MVVM ViewModel for library management — scanning, enrichment, navigation, and metadata editing.
    /// </summary>
    public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, ILibraryFollowSurface
    {
        #region Playback Overrides




        /// <summary>
        /// Overrides the base hook by reloading the queue view model.
        /// </summary>
        protected override Task RefreshQueueIfVisibleAsync()
            => _queueViewModel.LoadAsync();
        #endregion

        #region Scanning

        #endregion

        #region Enrichment

        #endregion

        #region Selection

        private void OnSourceCooldownStarted(EnrichmentSourceCooldownEvent cooldown)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                // When nothing is left queued, a cooldown has no visible effect, so neither the
                // status nor the warning changes.
                if (_enrichmentQueue.RemainingCount <= 0)
                    return;

                UpdateBackgroundEnrichmentStatus();

                _notifications.Show(
                    $"Background enrichment is continuing while {cooldown.SourceName} cools down; retries are being deferred.",
                    NotificationType.Warning,
                    5000);
            });
        }

        private void OnSourceCooldownEnded(string sourceName)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The count is read before the status update. The status is always refreshed, but
                // the resume message appears only when items remain; with 0 remaining nothing is
                // shown.
                int remaining = _enrichmentQueue.RemainingCount;
                UpdateBackgroundEnrichmentStatus();

                if (remaining > 0)
                {
                    _notifications.Show(
                        $"Deferred {sourceName} retries are resuming after cooldown.",
                        NotificationType.Info,
                        4000);
                }
            });
        }

        #endregion
    }
}
