/*
 * Outcome of starting library expansion recommendation generation: started or already running.
 */
namespace PelvaZo.Domain.Interfaces;

public enum LibraryExpansionRecommendationGenerationStartStatus
{
    Started,
    AlreadyRunning
}
