/*
 * Mutable record of one sync run against a target and device, with snapshot JSON and file progress
 * counts.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Models;

public sealed class DapSyncRun
{
    public Guid Id { get; set; }
    public Guid TargetId { get; set; }
    public int DeviceId { get; set; }
    public string RootPath { get; set; } = "";
    public string SnapshotJson { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DapSyncOutcome? Outcome { get; set; }
    public int CompletedFiles { get; set; }
    public int TotalFiles { get; set; }
    /// <summary>
    /// Starts as an empty JSON array, so a new run parses as having no problems.
    /// </summary>
    public string ProblemsJson { get; set; } = "[]";
    public DateTime? FinishedAt { get; set; }
}
