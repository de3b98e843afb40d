using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Presentation.ContextMenus;

/// <summary>
/// Adds UI-selected analysis items to playlists using the manual playlist service.
/// It never calls dynamic-playlist membership writes.
/// </summary>
public sealed class PlaylistAddWorkflow
{
    private readonly IPlaylistService _playlists;
    private readonly IDuplicateTrackDetectionService _duplicates;
    private readonly INotificationService _notifications;
    private readonly IConfirmationDialogService _confirm;

    public PlaylistAddWorkflow(
        IPlaylistService playlists,
        IDuplicateTrackDetectionService duplicates,
        INotificationService notifications,
        IConfirmationDialogService confirm)
    {
        _playlists = playlists;
        _duplicates = duplicates;
        _notifications = notifications;
        _confirm = confirm;
    }

    /// <summary>Manual playlists only (dynamic playlists are excluded).</summary>
    public async Task<IReadOnlyList<(int Id, string Name)>> GetPlaylistsForMenuAsync(
        CancellationToken cancellationToken = default)
    {
        // Matching on "dynamic" is ordinal, so a type spelled in any other case is still listed.
        return (await _playlists.GetAllPlaylistsAsync(cancellationToken))
            .Where(p => !string.Equals(p.PlaylistType, "dynamic", StringComparison.Ordinal))
            .Select(p => (p.Id, p.Name))
            .ToList();
    }

    /// <summary>
    /// Adds items not already present in the target playlist, prompting on probable
    /// duplicates. Returns the number of tracks added (0 if nothing was added).
    /// </summary>
    public async Task<int> AddToExistingAsync(
        int playlistId,
        IReadOnlyList<int> trackIds,
        CancellationToken cancellationToken = default)
    {
        // Duplicate IDs in the selection are collapsed, so each track is checked and added at most
        // once.
        var ids = trackIds.Distinct().ToList();
        if (ids.Count == 0) return 0;

        var checks = await _duplicates.CheckManyAsync(playlistId, ids, cancellationToken);
        // Tracks whose confidence is neither None, Probable nor Definite are never added.
        var toAdd = checks.Where(c => c.Confidence == Domain.Enums.DuplicateConfidence.None)
            .Select(c => c.TrackId).ToList();
        var definites = checks.Where(c => c.Confidence == Domain.Enums.DuplicateConfidence.Definite).ToList();
        var probables = checks.Where(c => c.Confidence == Domain.Enums.DuplicateConfidence.Probable).ToList();

        if (probables.Count > 0)
        {
            // Single is based on the whole selection, not on how many probables there are; showing
            // probables[0].Reason relies on the only selected track being the probable one.
            bool single = ids.Count == 1;
            string message = single
                ? probables[0].Reason + ".\n\nAdd it anyway?"
                : $"{probables.Count} of the selected track(s) may already be represented in this playlist.\n\nAdd them anyway?";
            var add = await _confirm.ConfirmAsync(
                message,
                single ? "Possible Duplicate" : "Possible Duplicates");
            // Declining leaves only non-duplicates to add; definite duplicates are never added.
            if (add) toAdd.AddRange(probables.Select(c => c.TrackId));
        }

        if (definites.Count > 0)
        {
            // The skip notice is shown even when nothing else is added, and before any add
            // happens.
            string note = ids.Count == 1
                ? "Skipped — " + definites[0].Reason
                : $"Skipped {definites.Count} track(s) already in playlist.";
            _notifications.Show(note, Domain.Interfaces.NotificationType.Info, 3000);
        }

        // Returning here skips both the service call and the "added" notice.
        if (toAdd.Count == 0) return 0;

        await _playlists.AddTracksAsync(playlistId, toAdd, cancellationToken);
        _notifications.Show(
            toAdd.Count == 1 ? "Added to playlist" : $"Added {toAdd.Count} tracks to playlist",
            Domain.Interfaces.NotificationType.Info, 2000);
        return toAdd.Count;
    }

    /// <summary>
    /// Adds items to a new manual playlist. The <paramref name="promptName"/> callback
    /// collects the validated playlist name from the user. Returns the number of tracks
    /// added, or 0 if cancelled.
    /// </summary>
    public async Task<int> AddToNewAsync(
        Func<Task<string?>> promptName,
        IReadOnlyList<int> trackIds,
        CancellationToken cancellationToken = default)
    {
        var ids = trackIds.Distinct().ToList();
        if (ids.Count == 0) return 0;

        var name = await promptName();
        // A cancelled or blank name returns 0 before any playlist is created.
        if (string.IsNullOrWhiteSpace(name)) return 0;

        // A new playlist has nothing in it yet, so no duplicate check is run; the name is trimmed
        // before saving.
        var playlist = await _playlists.CreatePlaylistAsync(name.Trim(), null, cancellationToken);
        await _playlists.AddTracksAsync(playlist.Id, ids, cancellationToken);

        _notifications.Show(
            ids.Count == 1 ? $"Added to \"{playlist.Name}\"" : $"Added {ids.Count} tracks to \"{playlist.Name}\"",
            Domain.Interfaces.NotificationType.Info, 2000);
        return ids.Count;
    }
}
