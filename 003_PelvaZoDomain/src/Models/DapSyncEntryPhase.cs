/*
 * Per-entry phase of a Dap sync: preparing, publishing, completed, restart required, conflict.
 */
namespace PelvaZo.Domain.Models;

public enum DapSyncEntryPhase
{
    Preparing,
    Publishing,
    Completed,
    RestartRequired,
    Conflict
}
