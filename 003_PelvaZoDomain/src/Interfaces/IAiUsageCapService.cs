namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Caps are tracked per provider key, and usage counts only the calls passed to RecordCallAsync. A
/// call that is never recorded leaves CheckCapAsync and the usage figures too low. The expected
/// order is to check with CheckCapAsync or IsAllowedAsync before the call, then call
/// RecordCallAsync after it succeeds.
/// </summary>
public interface IAiUsageCapService
{
    /// <summary>
    /// Checks whether a call to the given provider is permitted under the configured
    /// caps. Returns <see cref="CapCheckResult.Allowed"/> when there is remaining
    /// capacity, or a reason enum when a cap is exhausted.
    /// </summary>
    Task<CapCheckResult> CheckCapAsync(string providerKey, CancellationToken ct = default);

    /// <summary>
    /// Convenience method: returns true if a call is allowed right now.
    /// </summary>
    Task<bool> IsAllowedAsync(string providerKey, CancellationToken ct = default);

    /// <summary>
    /// Records a successful call so the cap tracking stays accurate.
    /// </summary>
    /// <param name="providerKey">The provider's cap identifier (e.g. "groq").</param>
    /// <param name="feature">Human-readable description of what this call is for
    ///   (e.g. "metadata-suggestion", "playlist-curation", "library-summary").</param>
    /// <param name="tokensUsed">
    /// Optional. The actual token count returned by the API, when known.
    /// </param>
    Task RecordCallAsync(string providerKey, string feature, int? tokensUsed = null, CancellationToken ct = default);

    /// <summary>
    /// Returns current usage stats for a provider: calls used, limit, and summary text.
    /// </summary>
    Task<(int Calls, int Limit, string Summary)> GetUsageAsync(string providerKey, CancellationToken ct = default);

    /// <summary>
    /// Returns the next UTC reset timestamp for the provider's cap, if any.
    /// </summary>
    Task<DateTime?> GetNextResetUtcAsync(string providerKey, CancellationToken ct = default);

    /// <summary>
    /// Returns token usage for the provider's day: tokens used today and
    /// the estimated tokens-per-day ceiling.
    /// </summary>
    Task<(int TokensToday, int TokensPerDayEstimate)> GetTokenUsageAsync(string providerKey, CancellationToken ct = default);

    /// <summary>
    /// Returns a calendar-month-to-date usage summary for the provider.
    /// </summary>
    Task<(int CallsThisMonth, int EstimatedTokensThisMonth)> GetMonthlyUsageAsync(string providerKey, CancellationToken ct = default);
}
