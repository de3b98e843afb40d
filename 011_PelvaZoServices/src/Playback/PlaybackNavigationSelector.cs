/*
 * Chooses the entry to play after the current one, which is found by its occurrence key in a
 * playback snapshot. Library playback repeats or moves to the next entry, wrapping on repeat-all;
 * queue playback takes the next unplayed item; other kinds pick among tracks not yet played, in
 * entry order or the snapshot's shuffle order. Null means nothing plays next.
 */
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playback;

public static class PlaybackNavigationSelector
{
    public static PlaybackNavigationEntry? Select(PlaybackNavigationSnapshot snapshot)
    {
        PlaybackNavigationContext context = snapshot.Context;
        List<PlaybackNavigationEntry> entries = snapshot.Entries.ToList();
        int index = entries.FindIndex(e => e.OccurrenceKey == context.CurrentOccurrenceKey);
        // An unknown current key yields null.
        if (index < 0)
        {
            return null;
        }

        PlaybackNavigationEntry current = entries[index];
        if (context.Kind == PlaybackNavigationKind.Library)
        {
            if (context.RepeatMode == RepeatMode.One)
            {
                return current;
            }

            if (index + 1 < entries.Count)
            {
                return entries[index + 1];
            }
            return context.RepeatMode == RepeatMode.All ? entries[0] : null;
        }

        if (context.Kind == PlaybackNavigationKind.Queue)
        {
            PlaybackNavigationEntry? next = entries
                .Skip(index + 1)
                .FirstOrDefault(e => e.Status == QueueItemStatus.Unplayed);
            // Queue playback ignores RepeatMode; when there is no later unplayed item, it restarts
            // at the first entry only if the session repeats.
            return next ?? (snapshot.RepeatSession ? entries.FirstOrDefault() : null);
        }

        if (context.RepeatMode == RepeatMode.One)
        {
            return current;
        }

        List<PlaybackNavigationEntry> eligible = entries
            .Where(e => !snapshot.PlayedTrackIds.Contains(e.Track.TrackId))
            .ToList();
        // Once every track has been played, repeat-all makes all entries eligible again.
        if (eligible.Count == 0)
        {
            if (context.RepeatMode != RepeatMode.All)
            {
                return null;
            }
            eligible = entries;
        }

        if (!context.Shuffle)
        {
            return entries.Skip(index + 1).FirstOrDefault(eligible.Contains) ?? eligible.FirstOrDefault();
        }

        List<int> order = snapshot.ShuffleOrder.ToList();
        int currentOrder = order.IndexOf(current.Track.TrackId);
        // Scans the shuffle order after the current track, then from its start; e.g. with order
        // [7,3,9], current track 3 and track 9 already played, it gives 7.
        int nextId = order.Skip(currentOrder + 1)
            .Concat(order)
            .FirstOrDefault(id => eligible.Any(e => e.Track.TrackId == id));
        return eligible.FirstOrDefault(e => e.Track.TrackId == nextId);
    }
}
