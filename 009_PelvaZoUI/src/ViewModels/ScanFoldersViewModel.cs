/*
 * Re-exposes the presentation-layer scan-folders view model under the UI namespace, forwarding
 * every injected dependency unchanged to the base constructor and adding no members of its own.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.ViewModels;

// Thin adapter for the view; all logic lives in the shared presentation base.
public sealed class ScanFoldersViewModel : PelvaZo.Presentation.ViewModels.ScanFoldersViewModel
{
    /// <summary>
    /// The logger is typed to the base class, so its log category is the base type's name.
    /// </summary>
    public ScanFoldersViewModel(
        ILibraryFolderService folderService,
        ILibraryScanner scanner,
        ILogger<PelvaZo.Presentation.ViewModels.ScanFoldersViewModel> logger,
        LibraryViewModel library,
        IFileDialogService fileDialogService,
        IUiDispatcher dispatcher)
        : base(folderService, scanner, logger, library, fileDialogService, dispatcher)
    {
    }
}
