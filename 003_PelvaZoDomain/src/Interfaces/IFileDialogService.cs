/*
 * Contract for async folder, open-file and save-file dialogs, each returning a nullable path, with
 * every parameter optional.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelvaZo.Domain.Interfaces;

public interface IFileDialogService
{
    Task<string?> PickFolderAsync(string? title = null);
    Task<string?> OpenFileAsync(string? title = null, IReadOnlyList<string>? filters = null);
    Task<string?> SaveFileAsync(string? title = null, string? defaultExtension = null, IReadOnlyList<string>? filters = null);
}
