/*
 * Announces a new pairing fingerprint together with the offset-aware time at which it was rotated.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record PairingRotatedDto(string NewFingerprint, DateTimeOffset RotatedAt);
