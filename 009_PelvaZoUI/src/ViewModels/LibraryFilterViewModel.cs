using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

/// <summary>Windows presentation adapter for library filter browsing.</summary>
public sealed class LibraryFilterViewModel : PelvaZo.Presentation.ViewModels.LibraryFilterViewModel
{
    /// <summary>Initializes the Windows adapter around the shared filter view model.</summary>
    /// <param name="browseService">Library browse service.</param>
    /// <param name="presetService">Filter preset service.</param>
    /// <param name="dispatcher">UI dispatcher.</param>
    public LibraryFilterViewModel(
        ILibraryBrowseService browseService,
        FilterPresetService presetService,
        IUiDispatcher dispatcher)
        : base(browseService, presetService, dispatcher)
    {
    }
}
