namespace PelvaZo.Remote.Client;

/// <summary>
/// Tells whether writes to the paired server are currently allowed.
/// </summary>
public interface IRemoteWriteGate
{
    bool WritesEnabled { get; }
    /// <summary>
    /// Carries the new value of WritesEnabled.
    /// </summary>
    event Action<bool>? WritesEnabledChanged;
}
