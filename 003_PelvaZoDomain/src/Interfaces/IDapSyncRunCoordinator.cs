using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Runs one device sync at a time and reports its state.
/// </summary>
public interface IDapSyncRunCoordinator
{
    DapSyncRunState State { get; }
    event EventHandler<DapSyncRunState>? StateChanged;
    /// <summary>
    /// False when no active run has that id.
    /// </summary>
    Task<bool> CancelAsync(Guid runId, CancellationToken ct = default);
}
