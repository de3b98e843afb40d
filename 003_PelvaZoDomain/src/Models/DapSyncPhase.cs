/*
 * Overall Dap sync phase, from verifying and copying through publishing to complete.
 */
namespace PelvaZo.Domain.Models;

public enum DapSyncPhase
{
    Verifying,
    Copying,
    Publishing,
    Recovering,
    Complete
}
