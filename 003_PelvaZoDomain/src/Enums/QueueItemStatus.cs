/*
 * Play states of a queue item; Upcoming shares Unplayed's value 0, so Playing is 1.
 */
namespace PelvaZo.Domain.Enums;

public enum QueueItemStatus
{
    Unplayed,
    Upcoming = Unplayed,
    Playing,
    Played,
    Skipped
}
