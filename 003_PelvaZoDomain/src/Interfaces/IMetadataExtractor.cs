using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Interface for metadata extraction operations.
/// Follows the Interface Segregation Principle (ISP) by exposing only extraction operations.
/// </summary>
public interface IMetadataExtractor
{
    /// <summary>
    /// Extracts metadata from an audio file.
    /// </summary>
    /// <param name="filePath">Path to the audio file.</param>
    /// <returns>Extracted track metadata.</returns>
    TrackMetadata Extract(string filePath);
}
