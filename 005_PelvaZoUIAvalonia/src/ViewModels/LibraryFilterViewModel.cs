/*
 * Makes the shared presentation-layer library filter view model available to the Avalonia app,
 * passing the browse service, filter preset service and UI dispatcher unchanged to its base.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;
using PelvaZo.Services.LibraryBrowsing;

namespace PelvaZo.UI.Avalonia.ViewModels;

public sealed class LibraryFilterViewModel : PelvaZo.Presentation.ViewModels.LibraryFilterViewModel
{
    public LibraryFilterViewModel(
        ILibraryBrowseService browseService,
        FilterPresetService presetService,
        IUiDispatcher dispatcher)
        : base(browseService, presetService, dispatcher)
    {
    }
}
