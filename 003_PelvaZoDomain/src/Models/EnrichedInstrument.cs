namespace PelvaZo.Domain.Models;

/// <summary>
/// An instrument detected in a track by the enrichment service.
/// </summary>
/// <param name="Instrument">Instrument name</param>
/// <param name="Confidence">Confidence score from 1-100 representing classification certainty</param>
public record EnrichedInstrument(
    string Instrument,
    int Confidence);
