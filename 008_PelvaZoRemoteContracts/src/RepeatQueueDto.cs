namespace PelvaZo.Remote.Contracts;

/// <summary>Phone → desktop: enable/disable repeat on the desktop queue.</summary>
public sealed record RepeatQueueDto(bool Repeat);
