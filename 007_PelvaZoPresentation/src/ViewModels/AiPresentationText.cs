namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Shared wording for AI-derived suggestions; confidence is a 0–100 score.
/// </summary>
public static class AiPresentationText
{
    public static string FormatConfidenceDisplay(int normalizedConfidence) =>
        $"{Math.Clamp(normalizedConfidence, 0, 100)}% confidence";

    /// <summary>
    /// Example: "Listener model · 72% confidence".
    /// </summary>
    public static string FormatProvenanceDisplay(string source, int normalizedConfidence) =>
        $"{source} · {FormatConfidenceDisplay(normalizedConfidence)}";
}
