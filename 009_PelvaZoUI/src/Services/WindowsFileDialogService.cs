using System.Collections.Generic;
using System.Threading.Tasks;
using PelvaZo.Domain.Interfaces;
using Microsoft.Win32;

namespace PelvaZo.UI.Services;

/// <summary>
/// <see cref="IFileDialogService"/> backed by the WPF/WinForms open/save/folder dialogs.
/// The caller — a view or a view model — resolves parent-window
/// ownership itself, since the right owner depends on where the request originates.
/// </summary>
public sealed class WindowsFileDialogService : IFileDialogService
{
    /// <inheritdoc />
    public Task<string?> PickFolderAsync(string? title = null)
    {
        // The WinForms dialog is IDisposable, unlike the WPF Microsoft.Win32 dialogs below.
        using var folderDialog = new System.Windows.Forms.FolderBrowserDialog();

        if (title is not null)
            folderDialog.Description = title;

        // This shows Description in the title bar. When no title is given, the title stays the
        // default Description.
        folderDialog.UseDescriptionForTitle = true;

        // Cancel, or any result other than OK, gives null, and callers treat null as "nothing
        // picked".
        return Task.FromResult(
            folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
                ? folderDialog.SelectedPath
                : null);
    }

    /// <inheritdoc />
    public Task<string?> OpenFileAsync(string? title = null, IReadOnlyList<string>? filters = null)
    {
        var dlg = new OpenFileDialog();

        if (title is not null)
            dlg.Title = title;

        if (filters is not null && filters.Count > 0)
            dlg.Filter = BuildFilterString(filters);

        // ShowDialog returns bool?, so a null or false result both mean cancelled.
        return Task.FromResult(dlg.ShowDialog() == true ? dlg.FileName : null);
    }

    /// <inheritdoc />
    public Task<string?> SaveFileAsync(
        string? title = null,
        string? defaultExtension = null,
        IReadOnlyList<string>? filters = null)
    {
        var dlg = new SaveFileDialog();

        if (title is not null)
            dlg.Title = title;

        if (defaultExtension is not null)
            dlg.DefaultExt = defaultExtension;

        if (filters is not null && filters.Count > 0)
            dlg.Filter = BuildFilterString(filters);

        return Task.FromResult(dlg.ShowDialog() == true ? dlg.FileName : null);
    }

    /// <summary>
    /// Joins filter fragments into the single <c>|</c>-delimited filter string
    /// <see cref="OpenFileDialog.Filter"/>/<see cref="SaveFileDialog.Filter"/> expect
    /// (e.g. <c>"All files (*.*)|*.*"</c>).
    /// </summary>
    private static string BuildFilterString(IReadOnlyList<string> filters) =>
        string.Join("|", filters);
}
