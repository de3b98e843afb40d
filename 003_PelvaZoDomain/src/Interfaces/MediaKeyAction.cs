/*
 * Four media key commands: play/pause, next, previous and stop.
 */
namespace PelvaZo.Domain.Interfaces;

public enum MediaKeyAction
{
    PlayPause,
    Next,
    Previous,
    Stop
}
