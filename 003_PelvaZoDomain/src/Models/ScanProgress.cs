namespace PelvaZo.Domain.Models;

/// <summary>
/// Progress of a library scan: files processed out of Total, and the file being read.
/// </summary>
public sealed record ScanProgress(int Processed, int Total, string CurrentFile);
