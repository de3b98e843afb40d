using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// ViewModel for the Smart/Mood Browse view.
/// </summary>
public sealed class MoodBrowseViewModel : Presentation.ViewModels.MoodBrowseViewModel
{
    /// <summary>
    /// Adds no behaviour; all logic comes from the Presentation base class.
    /// </summary>
    public MoodBrowseViewModel() : base()
    {
    }
}
