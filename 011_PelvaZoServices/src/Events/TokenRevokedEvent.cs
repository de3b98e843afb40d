namespace PelvaZo.Services.Events;

/// <summary>A remote device token was revoked.</summary>
public sealed record TokenRevokedEvent(int TokenId);
