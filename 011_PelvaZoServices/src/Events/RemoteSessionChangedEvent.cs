namespace PelvaZo.Services.Events;

/// <summary>The remote session changed; ChangeKind is "queue" or "state".</summary>
public sealed record RemoteSessionChangedEvent(string ChangeKind);
