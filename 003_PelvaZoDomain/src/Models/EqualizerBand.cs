namespace PelvaZo.Domain.Models;

/// <summary>
/// One equalizer band: its centre frequency and its gain in dB.
/// </summary>
public sealed record EqualizerBand(float FrequencyHz, float GainDb);
