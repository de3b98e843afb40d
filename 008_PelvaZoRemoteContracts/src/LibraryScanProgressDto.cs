/*
 * Reports scan progress as a processed count out of a total, plus the file currently being
 * handled.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record LibraryScanProgressDto(int Processed, int Total, string CurrentFile);
