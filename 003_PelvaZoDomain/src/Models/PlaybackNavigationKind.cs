/*
 * Source that playback navigation follows: library, playlist or queue.
 */
namespace PelvaZo.Domain.Models;

public enum PlaybackNavigationKind
{
    Library,
    Playlist,
    Queue
}
