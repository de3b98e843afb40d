namespace PelvaZo.Domain.Models;

/// <summary>
/// How a sync handles each entry on the device compared with the library.
/// </summary>
public enum DapSyncAction
{
    Copy,
    ReplaceOwned,
    ReuseVerified,
    Retained,
    Recover,
    Conflict,
    /// <summary>A run's problem: the file whose publication failed.</summary>
    Failed
}
