namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Service for decoding audio peaks for waveform display.
/// </summary>
public interface IWaveformService
{
    /// <summary>
    /// Returns one peak per bucket, 250 by default, or null when the file cannot be decoded.
    /// </summary>
    Task<float[]?> GetPeaksAsync(string filePath, int buckets = 250);
}
