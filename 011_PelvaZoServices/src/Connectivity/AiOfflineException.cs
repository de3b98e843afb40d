namespace PelvaZo.Services.Connectivity;

/// <summary>
/// A cloud AI call was not run, or was stopped, because the app is offline (no network, or
/// offline mode forced).
/// </summary>
public sealed class AiOfflineException() : InvalidOperationException("AI providers are unavailable while offline.");
