/*
 * Shows a modal yes/no dialog owned by the window passed to Initialize. Until Initialize has been
 * called, ConfirmAsync logs a warning and returns false without showing anything.
 */
using Avalonia.Controls;
using PelvaZo.Domain.Interfaces;
using PelvaZo.UI.Avalonia.Views;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.Services;

/// <summary>
/// Avalonia-based confirmation dialog service. Must be initialized with the main window.
/// </summary>
public sealed class AvaloniaConfirmationDialogService(
    ILogger<AvaloniaConfirmationDialogService> logger) : IConfirmationDialogService
{
    private readonly ILogger<AvaloniaConfirmationDialogService> _logger = logger;
    /// <summary>
    /// Null until Initialize runs, and replaced by any later call. It is passed to ShowDialog as
    /// the dialog's owner.
    /// </summary>
    private Window? _ownerWindow;

    public void Initialize(Window window)
    {
        _ownerWindow = window;
    }

    public async Task<bool> ConfirmAsync(string message, string title)
    {
        if (_ownerWindow is null)
        {
            _logger.LogWarning("ConfirmationDialogService was not initialized with a window");
            return false;
        }

        // The result is whatever bool the dialog closes with.
        var dialog = new ConfirmationDialog(message, title, showCancel: true);
        return await dialog.ShowDialog<bool>(_ownerWindow);
    }
}
