/*
 * Carries only a free-text reason when a revocation is reported.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record RevokedDto(string Reason);
