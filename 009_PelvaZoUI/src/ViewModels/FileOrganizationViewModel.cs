using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using Microsoft.Extensions.Logging;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// Windows presentation adapter for file-organization planning.
/// </summary>
public sealed class FileOrganizationViewModel : PelvaZo.Presentation.ViewModels.FileOrganizationViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FileOrganizationViewModel"/> class.
    /// </summary>
    /// <param name="organizationService">The file organization service.</param>
    /// <param name="templateEngine">The file organization template engine.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="fileDialogService">The file dialog service.</param>
    /// <param name="dispatcher">The UI dispatcher.</param>
    /// <param name="confirmation">The optional confirmation dialog service.</param>
    public FileOrganizationViewModel(
        IFileOrganizationService organizationService,
        IFileOrganizationTemplateEngine templateEngine,
        ILogger<PelvaZo.Presentation.ViewModels.FileOrganizationViewModel> logger,
        IFileDialogService fileDialogService,
        IUiDispatcher dispatcher,
        IConfirmationDialogService? confirmation = null)
        : base(organizationService, templateEngine, logger, fileDialogService, dispatcher, confirmation)
    {
    }
}
