/*
 * Outcome of a playlist generation start request: started or already running.
 */
namespace PelvaZo.Domain.Interfaces;

public enum PlaylistGenerationStartStatus
{
    Started,
    AlreadyRunning
}
