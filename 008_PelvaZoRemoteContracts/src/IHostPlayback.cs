namespace PelvaZo.Remote.Contracts;

/// <summary>
/// The host-side seam the controller implements so this library can project
/// playback state without inverting the dependency on MAUI/UI types.
/// </summary>
public interface IHostPlayback
{
    /// <summary>Fires on the host thread whenever the snapshot changes.</summary>
    event Action Changed;

    /// <summary>Produces the current snapshot.</summary>
    Task<HostPlaybackSnapshotDto> GetSnapshotAsync(CancellationToken cancellationToken = default);

    /// <summary>Runs a command and returns the resulting snapshot.</summary>
    Task<HostPlaybackSnapshotDto> ExecuteAsync(HostPlaybackCommandDto command, CancellationToken cancellationToken = default);
}
