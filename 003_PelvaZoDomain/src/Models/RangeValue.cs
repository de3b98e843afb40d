namespace PelvaZo.Domain.Models;

/// <summary>
/// Inclusive bounds, e.g. an era (1980, 1989) or a play count; Min is not checked against Max.
/// </summary>
public sealed record RangeValue(int Min, int Max);
