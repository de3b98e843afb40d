namespace PelvaZo.Domain.Models;

/// <summary>
/// Snapshot of the AI tab preferences a given feature should read at call time.
/// </summary>
public readonly record struct AiProviderContext(string ProviderName, string? OllamaBaseUrl, string? OllamaModel)
{
    /// <summary>
    /// Missing preferences or provider fall back to "none"; the base URL drops trailing slashes,
    /// and an unset URL or model stays null.
    /// </summary>
    public static AiProviderContext FromPreferences(UserPreferences? preferences) =>
        new(
            ProviderName: preferences?.SemanticTagProvider?.Trim() ?? "none",
            OllamaBaseUrl: preferences?.OllamaBaseUrl?.TrimEnd('/'),
            OllamaModel: preferences?.OllamaMetadataSuggestionModel?.Trim());
}
