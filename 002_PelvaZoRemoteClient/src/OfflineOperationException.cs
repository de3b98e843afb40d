namespace PelvaZo.Remote.Client;

/// <summary>
/// An operation stopped because the device went offline (or offline mode was forced). It derives
/// from OperationCanceledException, so callers that only handle cancellation still stop cleanly.
/// </summary>
public sealed class OfflineOperationException : OperationCanceledException
{
    public OfflineOperationException(CancellationToken token)
        : base("The operation was stopped because PelvaZo is offline.", token)
    {
    }
}
