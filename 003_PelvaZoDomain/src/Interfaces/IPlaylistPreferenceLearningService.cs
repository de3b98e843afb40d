/*
 * Manages learned preference suggestions for a playlist: generating them, listing pending or
 * recent ones, and reviewing one by its id.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IPlaylistPreferenceLearningService
{
    Task<IReadOnlyList<LearnedPlaylistPreference>> GenerateSuggestionsAsync(
        int playlistId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LearnedPlaylistPreference>> GetPendingSuggestionsAsync(
        int playlistId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns at most limit recent suggestions; limit defaults to 12 when omitted.
    /// </summary>
    Task<IReadOnlyList<LearnedPlaylistPreference>> GetRecentSuggestionsAsync(
        int playlistId,
        int limit = 12,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The approve flag selects the outcome of the review for the given suggestion id, and the call
    /// returns a bool.
    /// </summary>
    Task<bool> ReviewSuggestionAsync(
        int suggestionId,
        bool approve,
        CancellationToken cancellationToken = default);
}
