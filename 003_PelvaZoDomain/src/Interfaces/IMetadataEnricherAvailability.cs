/*
 * Exposes one synchronous query that returns the current EnricherAvailability.
 */
namespace PelvaZo.Domain.Interfaces;

public interface IMetadataEnricherAvailability
{
    EnricherAvailability GetAvailability();
}
