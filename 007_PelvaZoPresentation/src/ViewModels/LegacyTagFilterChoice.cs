/*
 * The three choices offered for legacy tag filters: cancel, apply them, or review them in the
 * editor.
 */
namespace PelvaZo.Presentation.ViewModels;

public enum LegacyTagFilterChoice
{
    Cancel,
    ApplyFilters,
    ReviewInEditor
}
