/*
 * Final outcome of a Dap sync run, one of five end states.
 */
namespace PelvaZo.Domain.Models;

public enum DapSyncOutcome
{
    Completed,
    Cancelled,
    Interrupted,
    Failed,
    Conflicted
}
