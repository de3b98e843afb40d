/*
 * Keeps every mood chip built from facet results and shows them in the bound collection in chunks
 * of 250, in facet order. Load rebuilds the list, wires each chip's state change to the two
 * events, then shows the first chunk. The displayed and total counts drive HasHiddenMoods and
 * enable the show-more and show-all commands. Both commands go through AppendVisibleMoodChips.
 * RequiredMoods and ExcludedMoods read only the chips already shown.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels
{
    public partial class MoodBrowseViewModel : ObservableObject
    {
        /// <summary>
        /// Every chip from the last Load, in facet order. AppendVisibleMoodChips copies a leading
        /// run of this list into MoodChips.
        /// </summary>
        private readonly List<FilterChipViewModel> _allMoodChips = new();
        private const int InitialMoodChipCount = 250;
        private const int MoodChipChunkSize = 250;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasHiddenMoods))]
        [NotifyCanExecuteChangedFor(nameof(ShowMoreMoodsCommand))]
        [NotifyCanExecuteChangedFor(nameof(ShowAllMoodsCommand))]
        private int displayedMoodCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasHiddenMoods))]
        [NotifyCanExecuteChangedFor(nameof(ShowMoreMoodsCommand))]
        [NotifyCanExecuteChangedFor(nameof(ShowAllMoodsCommand))]
        private int totalMoodCount;

        /// <summary>
        /// Currently revealed mood chips.
        /// </summary>
        public ObservableCollection<FilterChipViewModel> Moods => MoodChips;

        /// <summary>
        /// Clamped at zero so the difference is never negative; for example, 600 total with 500
        /// shown gives 100 hidden.
        /// </summary>
        public int HiddenMoodCount => System.Math.Max(0, TotalMoodCount - DisplayedMoodCount);

        public bool HasHiddenMoods => HiddenMoodCount > 0;

        public event System.EventHandler<string>? MoodActivated;

        /// <summary>
        /// Fires whenever any chip's state changes (required, excluded, or back to neutral).
        /// Unlike <see cref="MoodActivated"/>, which only reports chips becoming required, this
        /// reports every change of the mood state.
        /// </summary>
        public event System.EventHandler? MoodSelectionChanged;

        /// <summary>Every revealed mood currently marked required.</summary>
        public IReadOnlyList<string> RequiredMoods =>
            MoodChips.Where(chip => chip.IsRequired).Select(chip => chip.Value).ToList();

        /// <summary>Every revealed mood currently marked excluded.</summary>
        public IReadOnlyList<string> ExcludedMoods =>
            MoodChips.Where(chip => chip.IsExcluded).Select(chip => chip.Value).ToList();

        public void Load(IReadOnlyList<FacetBrowseResult> facets)
        {
            _allMoodChips.Clear();
            MoodChips.Clear();
            foreach (FacetBrowseResult facet in facets)
            {
                FilterChipViewModel chip = new(
                    facet.Value,
                    facet.Count,
                    facet.IsSemanticMatch,
                    facet.SemanticMatchLabel,
                    facet.SemanticMatchReason);
                // The lambda captures this chip, so each event reports that chip's own value.
                // MoodActivated fires only when the chip becomes required, while
                // MoodSelectionChanged fires on every change.
                chip.StateChanged += (_, _) =>
                {
                    if (chip.IsRequired)
                    {
                        MoodActivated?.Invoke(this, chip.Value);
                    }

                    MoodSelectionChanged?.Invoke(this, System.EventArgs.Empty);
                };
                _allMoodChips.Add(chip);
            }

            TotalMoodCount = _allMoodChips.Count;
            // Resetting to zero makes the first append start at index 0 of the new list.
            DisplayedMoodCount = 0;
            AppendVisibleMoodChips(InitialMoodChipCount);
        }

        public void ClearAll()
        {
            // Resets every loaded chip, including those not yet shown.
            foreach (FilterChipViewModel chip in _allMoodChips)
            {
                chip.Reset();
            }
        }

        private void AppendVisibleMoodChips(int count)
        {
            // Returns early when the count is zero or negative, or when every chip is already
            // shown.
            if (count <= 0 || DisplayedMoodCount >= TotalMoodCount)
            {
                return;
            }

            // Caps the step at what remains. For example, with 600 total, 500 shown and a count of
            // 250, the target is 600. For ShowAllMoods' int.MaxValue, the Min keeps the sum from
            // overflowing.
            int targetCount = DisplayedMoodCount + System.Math.Min(count, TotalMoodCount - DisplayedMoodCount);
            for (int I = DisplayedMoodCount; I < targetCount; I++)
            {
                MoodChips.Add(_allMoodChips[I]);
            }

            // Setting this notifies HasHiddenMoods and re-evaluates both commands' CanExecute.
            DisplayedMoodCount = targetCount;
        }

        private bool CanShowMoreMoods() => HasHiddenMoods;

        [RelayCommand(CanExecute = nameof(CanShowMoreMoods))]
        private void ShowMoreMoods() => AppendVisibleMoodChips(MoodChipChunkSize);

        [RelayCommand(CanExecute = nameof(CanShowMoreMoods))]
        private void ShowAllMoods() => AppendVisibleMoodChips(int.MaxValue);

        public ObservableCollection<FilterChipViewModel> MoodChips { get; } = new();
    }
}
