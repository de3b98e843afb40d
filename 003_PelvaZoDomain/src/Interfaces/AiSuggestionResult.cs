namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Result of an AI suggestion generation.
/// </summary>
public record AiSuggestionResult(
    bool Generated,
    CapCheckResult CapResult = CapCheckResult.Allowed)
{
    /// <summary>Successful generation.</summary>
    public static readonly AiSuggestionResult Success = new(true);

    /// <summary>Song is not eligible (not found or missing metadata).</summary>
    public static readonly AiSuggestionResult NotEligible = new(false);

    /// <summary>Generation was blocked by a budget or daily-token cap.</summary>
    public static AiSuggestionResult CapExhausted(CapCheckResult reason) =>
        new(false, reason);
}
