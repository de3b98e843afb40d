namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Prompt-to-playlist orchestrator. Performs a local-first matching scan, generates an exact
/// start/end bridge playlist when requested, and wakes the shared playlist-generation scheduler.
/// </summary>
public interface IPromptToPlaylistService
{
    /// <summary>
    /// Builds a playlist from free text; the start flag controls whether the shared generation
    /// scheduler is woken after the playlist is created.
    /// </summary>
    Task<PromptToPlaylistResult> CreateFromPromptAsync(
        string prompt,
        string? playlistName = null,
        bool generateAiNotes = false,
        bool startGeneration = true,
        CancellationToken cancellationToken = default);

    /// <summary>Use the configured local AI to extract structured prompt intent.</summary>
    Task<PromptToPlaylistInterpretation?> InterpretAsync(
        string prompt,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Outcome of a prompt run; NoInterpretation separates an unusable AI reply from an unavailable
/// backend or a failure.
/// </summary>
public enum PromptToPlaylistStatus
{
    Generated,
    Unavailable,
    NoInterpretation,
    Failed
}
