namespace PelvaZo.Remote.Contracts;

/// <summary>Phone → desktop: drag-reorder to a 0-based index in the queue.</summary>
public sealed record QueuePositionDto(int Position);
