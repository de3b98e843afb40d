namespace PelvaZo.Services;

/// <summary>
/// Tells local-only services whether the app currently works against a remote PelvaZo server,
/// in which case they stand down. Where none is registered the app is local.
/// </summary>
public interface IRemoteModeGate
{
    bool IsRemote { get; }
}
