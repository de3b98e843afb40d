/*
 * Declares the column catalogue with its quick and active subsets, ways to change the active set,
 * and an event for listeners.
 */
namespace PelvaZo.Presentation.Columns
{
    public interface ITrackColumnServiceContract
    {
        IReadOnlyList<TrackColumnDefinition> AllColumns { get; }
        IReadOnlyList<TrackColumnDefinition> QuickColumns { get; }
        IReadOnlyList<TrackColumnDefinition> ActiveColumns { get; }
        event EventHandler? ColumnsChanged;
        bool IsColumnActive(string columnId);
        /// <summary>
        /// Takes column ids in display order, so the order of the input matters.
        /// </summary>
        void SetActiveColumns(IEnumerable<string> orderedIds);
        void ToggleColumn(string columnId);
        void ResetToDefaults();
    }
}
