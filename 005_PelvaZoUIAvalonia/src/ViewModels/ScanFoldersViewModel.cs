/*
 * Exposes the shared scan-folders view model under the Avalonia view-model namespace, adding
 * nothing and passing every dependency unchanged to the base constructor.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using Microsoft.Extensions.Logging;
using ScanFoldersSharedViewModel = PelvaZo.Presentation.ViewModels.ScanFoldersViewModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

public sealed class ScanFoldersViewModel : ScanFoldersSharedViewModel
{
    public ScanFoldersViewModel(ILibraryFolderService folderService, ILibraryScanner scanner, ILogger<ScanFoldersSharedViewModel> logger, LibraryViewModel library, IFileDialogService fileDialogService, IUiDispatcher dispatcher)
        : base(folderService, scanner, logger, library, fileDialogService, dispatcher)
    {
    }
}
