/*
 * Immutable snapshot of a favorites export's state, destination, requested and completed
 * generation counters, last success time and error.
 */
namespace PelvaZo.Domain.Models;

public sealed record FavoritesExportStatus(
    FavoritesExportState State,
    string? DestinationPath,
    long RequestedGeneration,
    long CompletedGeneration,
    System.DateTimeOffset? LastSuccessfulExportUtc,
    string? Error);
