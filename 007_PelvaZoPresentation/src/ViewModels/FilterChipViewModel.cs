/*
 * Holds one filter chip's value, track count and optional semantic-match label, plus a three-way
 * Neutral/Required/Excluded state that the user cycles through a command. The derived flags on the
 * state are re-announced whenever it changes. Both CycleState and Reset raise StateChanged after
 * assigning State, so listeners always read the new value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaZo.Presentation.ViewModels;

public partial class FilterChipViewModel : ObservableObject
{
    public event EventHandler? StateChanged;

    /// <summary>
    /// IsRequired, IsExcluded and IsActive are computed from State and have no storage, so the
    /// generated setter must notify them by name or bound views would go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRequired))]
    [NotifyPropertyChangedFor(nameof(IsExcluded))]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    private ChipState state = ChipState.Neutral;

    public string Value { get; }
    public string Name => Value;
    /// <summary>
    /// For example, "Jazz" as a semantic match with no label given shows as "Jazz [Semantic
    /// match]".
    /// </summary>
    public string DisplayValue => IsSemanticMatch
        ? $"{Value} [{SemanticMatchLabel}]"
        : Value;
    public int TrackCount { get; }
    public bool IsSemanticMatch { get; }
    public string SemanticMatchLabel { get; }
    public string? SemanticMatchReason { get; }

    public bool IsRequired => State == ChipState.Required;
    public bool IsExcluded => State == ChipState.Excluded;
    public bool IsActive => State != ChipState.Neutral;

    public FilterChipViewModel(
        string value,
        int trackCount = 0,
        bool isSemanticMatch = false,
        string? semanticMatchLabel = null,
        string? semanticMatchReason = null)
    {
        Value = value;
        TrackCount = trackCount;
        IsSemanticMatch = isSemanticMatch;
        SemanticMatchLabel = semanticMatchLabel ?? "Semantic match";
        SemanticMatchReason = semanticMatchReason;
    }

    /// <summary>
    /// The toolkit generates a CycleStateCommand property that views bind to.
    /// </summary>
    [RelayCommand]
    private void CycleState()
    {
        // Each call moves one step through Neutral, Required, Excluded and back to Neutral. Any
        // undefined enum value falls back to Neutral.
        State = State switch
        {
            ChipState.Neutral => ChipState.Required,
            ChipState.Required => ChipState.Excluded,
            ChipState.Excluded => ChipState.Neutral,
            _ => ChipState.Neutral
        };

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Reset()
    {
        State = ChipState.Neutral;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
