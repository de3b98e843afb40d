/*
 * Immutable record pairing a seed's type string with its value.
 */
namespace PelvaZo.Domain.Models;

public sealed record PromptToPlaylistSeed(string SeedType, string Value);
