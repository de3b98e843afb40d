/*
 * Holds the bindable settings state for AI processing schedules and batching, similarity
 * computation, warmup status, tag normalization and similarity weights, as one part of the partial
 * SettingsViewModel. The CommunityToolkit.Mvvm source generator turns each [ObservableProperty]
 * field into a public PascalCase property that raises change notification. Bindings must target
 * those generated properties, because writing a field directly skips the notification.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using System.Text.Json;
using System.Text.Json.Nodes;


namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// The four usage summaries, one for each AI backend, show this placeholder text until
    /// something assigns them.
    /// </summary>
    [ObservableProperty] private string aiUsageSummaryOllama = "No usage recorded yet";
    [ObservableProperty] private string aiUsageSummaryGeminiApi = "No usage recorded yet";
    [ObservableProperty] private string aiUsageSummaryGeminiCli = "No usage recorded yet";
    [ObservableProperty] private string aiUsageSummaryOpenAiCompatible = "No usage recorded yet";

    /// <summary>
    /// These numeric settings have no initializer, so they start at 0 until loaded or set.
    /// </summary>
    [ObservableProperty] private int aiSummaryTimeoutSeconds;
    [ObservableProperty] private string aiProcessingScheduleMode = "OnDemand";

    /// <summary>
    /// Window bounds are kept as plain strings such as "1AM", and nothing in this part parses them.
    /// </summary>
    [ObservableProperty] private string aiProcessingWindowStart = "1AM";
    [ObservableProperty] private string aiProcessingWindowEnd = "12AM";

    [ObservableProperty] private int aiBatchSize;
    [ObservableProperty] private int aiBatchInterBatchDelayMs;
    [ObservableProperty] private int aiMaxConcurrency;

    [ObservableProperty] private string similarityComputationSchedule = "Daily";
    [ObservableProperty] private string similarityComputationTime = "2AM";

    [ObservableProperty] private bool isWarmupRunning;
    [ObservableProperty] private string warmupStatus = "Idle";
    [ObservableProperty] private string lastWarmupTime = "Never";

    /// <summary>
    /// Replacing this collection raises a property change, while adding or removing items raises
    /// only the ObservableCollection's own collection-changed event.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TagNormalizationMappingItem> tagNormalizationMappings = new();
    [ObservableProperty] private TagNormalizationMappingItem? selectedTagNormalizationMapping;

    [ObservableProperty] private ObservableCollection<TagNormalizationSuggestionItem> tagNormalizationSuggestions = [];
    [ObservableProperty] private TagNormalizationSuggestionItem? selectedTagNormalizationSuggestion;

    /// <summary>
    /// These three strings have no initializer, so they are null at construction even though the
    /// type is non-nullable.
    /// </summary>
    [ObservableProperty] private string selectedNormalizationTagType;
    [ObservableProperty] private string normalizationRawValue;
    [ObservableProperty] private string normalizationCanonicalValue;

    /// <summary>
    /// Every similarity weight starts at 1.0, so all nine attributes count equally until changed.
    /// </summary>
    [ObservableProperty] private double similarityWeightGenre = 1.0;
    [ObservableProperty] private double similarityWeightMood = 1.0;
    [ObservableProperty] private double similarityWeightTempo = 1.0;
    [ObservableProperty] private double similarityWeightTone = 1.0;
    [ObservableProperty] private double similarityWeightInstrumentation = 1.0;
    [ObservableProperty] private double similarityWeightVocalStyle = 1.0;
    [ObservableProperty] private double similarityWeightLyricalThemes = 1.0;
    [ObservableProperty] private double similarityWeightProductionStyle = 1.0;
    [ObservableProperty] private double similarityWeightEra = 1.0;
}
