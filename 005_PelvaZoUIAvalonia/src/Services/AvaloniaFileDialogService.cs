/*
 * Wraps Avalonia's storage-provider pickers for folders, opening files and saving files, and
 * returns each choice as a local file-system path. Each method first looks up the current main
 * window's storage provider and then shows one picker. It then converts the chosen item with
 * TryGetLocalPath, so an item with no local path also gives null. ToFileTypes builds the file-type
 * lists that the open and save pickers share.
 */
using Avalonia.Platform.Storage;
using PelvaZo.Domain.Interfaces;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.UI.Avalonia.Services;

/// <summary>
/// Folder, open and save pickers over the main window's storage provider. Filters are patterns
/// such as "*.m3u"; a cancelled picker, or no main window, gives null.
/// </summary>
public sealed class AvaloniaFileDialogService : IFileDialogService
{
    public async Task<string?> PickFolderAsync(string? title = null)
    {
        // The window is looked up on every call rather than cached; with no window, no picker is
        // shown.
        if (MainWindow.Current?.StorageProvider is not { } storage)
            return null;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // An empty list means the picker was cancelled.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<string?> OpenFileAsync(string? title = null, IReadOnlyList<string>? filters = null)
    {
        if (MainWindow.Current?.StorageProvider is not { } storage)
            return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = ToFileTypes(filters)
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SaveFileAsync(string? title = null, string? defaultExtension = null, IReadOnlyList<string>? filters = null)
    {
        if (MainWindow.Current?.StorageProvider is not { } storage)
            return null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            DefaultExtension = defaultExtension,
            FileTypeChoices = ToFileTypes(filters)
        });
        // The save picker gives null when cancelled, and the null-conditional call then passes
        // that null on.
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// Each pattern becomes its own file type, named by the pattern itself, so ["*.m3u", "*.pls"]
    /// gives two entries. Null or empty filters give null, which sets no filter on the picker.
    /// </summary>
    private static List<FilePickerFileType>? ToFileTypes(IReadOnlyList<string>? filters) =>
        filters is { Count: > 0 }
            ? filters.Select(pattern => new FilePickerFileType(pattern) { Patterns = [pattern] }).ToList()
            : null;
}
