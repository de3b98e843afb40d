/*
 * Exposes the shared mood-browse view model under the UI namespace unchanged.
 */
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

public sealed class MoodBrowseViewModel : PelvaZo.Presentation.ViewModels.MoodBrowseViewModel
{
    public MoodBrowseViewModel()
        : base()
    {
    }
}
