/*
 * Holds per-provider AI quota and usage settings as observable fields for a settings screen. The
 * CommunityToolkit.Mvvm source generator turns each [ObservableProperty] field into a public
 * property with a PascalCase name, which raises change notifications when set to a new value. That
 * generated code is why the class must stay partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{

	// --- AI Quota & Usage ---

	[ObservableProperty] private int aiMonthlyCallCapCopilotCli;
	/// <summary>
	/// With no initializer these ints start at zero, for example AiMonthlyCallCapOllama reads 0
	/// until assigned.
	/// </summary>
	[ObservableProperty] private int aiMonthlyCallCapOllama;
	[ObservableProperty] private int aiMonthlyCallCapGeminiApi;
	[ObservableProperty] private int aiMonthlyCallCapGeminiCli;
	[ObservableProperty] private int aiMonthlyCallCapOpenAiCompatible;

	/// <summary>
	/// Each period starts as the literal "Monthly", and nothing here checks the string, so any
	/// value a binding writes is kept.
	/// </summary>
	[ObservableProperty] private string aiCallCapPeriodAnthropicApi = "Monthly";
	[ObservableProperty] private string aiCallCapPeriodAnthropicCli = "Monthly";
	[ObservableProperty] private string aiCallCapPeriodCopilotCli = "Monthly";
	[ObservableProperty] private string aiCallCapPeriodOllama = "Monthly";
	[ObservableProperty] private string aiCallCapPeriodGeminiApi = "Monthly";
	[ObservableProperty] private string aiCallCapPeriodGeminiCli = "Monthly";
	[ObservableProperty] private string aiCallCapPeriodOpenAiCompatible = "Monthly";

	/// <summary>
	/// These ints likewise default to zero.
	/// </summary>
	[ObservableProperty] private int aiRpmCapAnthropicApi;
	[ObservableProperty] private int aiRpmCapAnthropicCli;
	[ObservableProperty] private int aiRpmCapCopilotCli;
	[ObservableProperty] private int aiRpmCapOllama;
	[ObservableProperty] private int aiRpmCapGeminiApi;
	[ObservableProperty] private int aiRpmCapGeminiCli;
	[ObservableProperty] private int aiRpmCapOpenAiCompatible;

	[ObservableProperty] private int aiDailyTokenCapAnthropicApi;
	[ObservableProperty] private int aiDailyTokenCapAnthropicCli;
	[ObservableProperty] private int aiDailyTokenCapCopilotCli;
	[ObservableProperty] private int aiDailyTokenCapOllama;
	[ObservableProperty] private int aiDailyTokenCapGeminiApi;
	[ObservableProperty] private int aiDailyTokenCapGeminiCli;
	[ObservableProperty] private int aiDailyTokenCapOpenAiCompatible;

	/// <summary>
	/// These start as empty strings rather than null, so bound text shows blank instead of failing.
	/// </summary>
	[ObservableProperty] private string aiUsageSummaryAnthropicApi = string.Empty;
	[ObservableProperty] private string aiUsageSummaryAnthropicCli = string.Empty;
	[ObservableProperty] private string aiUsageSummaryCopilotCli = string.Empty;
	[ObservableProperty] private string aiUsageSummaryOllama = string.Empty;
	[ObservableProperty] private string aiUsageSummaryGeminiApi = string.Empty;

}
