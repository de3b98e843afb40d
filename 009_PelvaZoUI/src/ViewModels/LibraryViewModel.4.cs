using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.Services.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.ViewModels;

public partial class LibraryViewModel : LibraryViewModelBase, ILibraryFollowSurface
{
    private async Task RefreshTrackRowAsync(int trackId)
    {
        // Find index in Tracks
        var index = Tracks.Select((t, i) => new { t, i }).FirstOrDefault(x => x.t.Id == trackId)?.i ?? -1;
        // When the track is not in the current list, no database read happens, but the enrichment
        // status and pending count below still refresh.
        if (index >= 0)
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                // A fresh short-lived context with no tracking reads the saved row, not a cached
                // entity from another context.
                var updatedTrack = await context.Tracks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == trackId);
                if (updatedTrack != null)
                {
                    var newVm = new TrackViewModel(updatedTrack);
                    // The row is replaced with a new view model rather than changed in place, so
                    // the list raises a replace notice for that index.
                    Tracks[index] = newVm;
                    // If it's the selected track, update selection too
                    if (SelectedTrack?.Id == trackId)
                    {
                        // Selection still points at the old view model after the swap, so it is
                        // moved to the new one.
                        SelectedTrack = newVm;
                    }
                }
            }
            catch
            {
                // Suppressed: row refresh is best-effort.
            }
        }

        UpdateBackgroundEnrichmentStatus();
        await RefreshPendingCountAsync();
    }
    private enum TrackSetAction
    {
        PlayNow,
        PlayNext,
        Queue
    }

    public record SortOptionItem(string Label, SortOption Value);
}
