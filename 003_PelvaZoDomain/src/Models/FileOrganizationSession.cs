namespace PelvaZo.Domain.Models;

/// <summary>
/// One run of the file organizer over a set of tracks, with its counts and recovery state.
/// </summary>
public class FileOrganizationSession
{
    public int Id { get; set; }
    public string BaseFolderPath { get; set; } = string.Empty;
    public string ConflictMode { get; set; } = "skip";
    public DateTime ExecutedAt { get; set; }
    public int FailedFiles { get; set; }
    public int MovedFiles { get; set; }
    public bool RecoveryDataDiscarded { get; set; }
    public long RetainedBackupBytes { get; set; }
    public int SkippedFiles { get; set; }
    public string State { get; set; } = "Completed";
    public string Template { get; set; } = string.Empty;
    public int TotalFiles { get; set; }
    public DateTime? UndoneAt { get; set; }

    public string Summary => $"{MovedFiles} moved, {SkippedFiles} skipped, {FailedFiles} failed of {TotalFiles} file(s).";

    /// <summary>The errors its files' log entries hold, one line each; empty when none has one.</summary>
    public string ErrorSummary => string.Join(Environment.NewLine,
        Logs.Where(l => l.Error is not null).Select(l => $"{Path.GetFileName(l.OriginalPath)}: {l.Error}"));

    public ICollection<FileOrganizationLog> Logs { get; set; } = new List<FileOrganizationLog>();
}
