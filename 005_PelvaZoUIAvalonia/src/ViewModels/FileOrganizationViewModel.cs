/*
 * Makes the shared presentation-layer file organization view model available to the Avalonia app
 * under its own namespace, passing every dependency unchanged to the base constructor.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.ViewModels;

public sealed class FileOrganizationViewModel : global::PelvaZo.Presentation.ViewModels.FileOrganizationViewModel
{
    /// <summary>
    /// The confirmation service may be left out; it then defaults to null and reaches the base as
    /// null.
    /// </summary>
    public FileOrganizationViewModel(
        IFileOrganizationService organizationService,
        IFileOrganizationTemplateEngine templateEngine,
        ILogger<global::PelvaZo.Presentation.ViewModels.FileOrganizationViewModel> logger,
        IFileDialogService fileDialogService,
        PelvaZo.Presentation.Services.IUiDispatcher dispatcher,
        IConfirmationDialogService? confirmation = null)
        : base(organizationService, templateEngine, logger, fileDialogService, dispatcher, confirmation)
    {
    }
}
