/*
 * Holds bindable settings for AI provider usage limits: for each provider, a call-count cap, the
 * window that count applies over, a requests-per-minute cap and a daily token cap, plus a
 * connection test result and usage summary labels. Each private field is marked with
 * ObservableProperty, so the CommunityToolkit source generator emits a matching public PascalCase
 * property that raises change notifications for views to bind to. The file itself holds no logic,
 * only field defaults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Starts as an empty string; the generated OpenAiCompatibleTestResult property notifies only
    /// when it is assigned a different value.
    /// </summary>
    [ObservableProperty]
    private string openAiCompatibleTestResult = "";

    // ── Per-provider monthly call-count caps ────────────────────────────
    [ObservableProperty]
    private int aiMonthlyCallCapAnthropicApi = 0;

    /// <summary>
    /// The explicit 0 initializers equal default(int), so every cap field starts at zero.
    /// </summary>
    [ObservableProperty]
    private int aiMonthlyCallCapAnthropicCli = 0;

    [ObservableProperty]
    private int aiMonthlyCallCapCopilotCli = 0;

    [ObservableProperty]
    private int aiMonthlyCallCapOllama = 0;

    // ── Gemini + OpenAI-compatible monthly caps ─────────────────────────
    [ObservableProperty]
    private int aiMonthlyCallCapGeminiApi = 0;

    [ObservableProperty]
    private int aiMonthlyCallCapGeminiCli = 0;

    [ObservableProperty]
    private int aiMonthlyCallCapOpenAiCompatible = 0;

    // ── Per-provider call-count cap windows ─────────────────────────────
    // All default to "monthly".
    [ObservableProperty]
    private string aiCallCapPeriodAnthropicApi = "monthly";

    /// <summary>
    /// Generated setters compare values with the default equality comparer, so assigning "monthly"
    /// again raises no change notification.
    /// </summary>
    [ObservableProperty]
    private string aiCallCapPeriodAnthropicCli = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodCopilotCli = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodOllama = "monthly";

    // Gemini + OpenAI-compatible window rows.
    [ObservableProperty]
    private string aiCallCapPeriodGeminiApi = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodGeminiCli = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodOpenAiCompatible = "monthly";

    // ── Per-provider RPM caps ───────────────────────────────────────────
    [ObservableProperty]
    private int aiRpmCapAnthropicApi = 0;

    [ObservableProperty]
    private int aiRpmCapAnthropicCli = 0;

    [ObservableProperty]
    private int aiRpmCapCopilotCli = 0;

    [ObservableProperty]
    private int aiRpmCapOllama = 0;

    /// <summary>
    /// Unlike the call-count caps, the RPM group puts Gemini and OpenAI-compatible in the same
    /// block as the other providers, giving seven fields.
    /// </summary>
    [ObservableProperty]
    private int aiRpmCapGeminiApi = 0;
    [ObservableProperty]
    private int aiRpmCapGeminiCli = 0;
    [ObservableProperty]
    private int aiRpmCapOpenAiCompatible = 0;

    // ── Per-provider daily token caps ───────────────────────────────────
    [ObservableProperty]
    private int aiDailyTokenCapAnthropicApi = 0;
    [ObservableProperty]
    private int aiDailyTokenCapAnthropicCli = 0;
    [ObservableProperty]
    private int aiDailyTokenCapCopilotCli = 0;
    [ObservableProperty]
    private int aiDailyTokenCapOllama = 0;
    [ObservableProperty]
    private int aiDailyTokenCapGeminiApi = 0;
    [ObservableProperty]
    private int aiDailyTokenCapGeminiCli = 0;
    [ObservableProperty]
    private int aiDailyTokenCapOpenAiCompatible = 0;

    // ── AI usage/cost summary labels ────────────────────────────────────
    [ObservableProperty]
    private string aiUsageSummaryAnthropicApi = "—";
    /// <summary>
    /// Only three providers have summary labels; each starts at the "—" placeholder until a value
    /// is assigned.
    /// </summary>
    [ObservableProperty]
    private string aiUsageSummaryAnthropicCli = "—";
    [ObservableProperty]
    private string aiUsageSummaryCopilotCli = "—";
}
