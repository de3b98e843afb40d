using System.Threading.Tasks;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.Services;

/// <summary>
/// Adapts the WPF-only <see cref="MessageBoxConfirmationDialogService"/> to the
/// platform-agnostic <see cref="IConfirmationDialogService"/> contract so it can be
/// resolved and injected like any other application adapter. <c>Confirm</c>
/// returns <c>bool</c>, not a <c>Task</c>, so this wraps the result in
/// <c>Task.FromResult</c> — synchronous under the hood, matching the existing dialog.
/// </summary>
public sealed class WindowsConfirmationDialogAdapter : IConfirmationDialogService
{
    /// <summary>
    /// The Confirm call blocks on the UI thread, so ConfirmAsync has already finished when its Task
    /// is returned.
    /// </summary>
    private readonly MessageBoxConfirmationDialogService _inner;

    public WindowsConfirmationDialogAdapter(MessageBoxConfirmationDialogService inner)
    {
        _inner = inner;
    }

    public Task<bool> ConfirmAsync(string message, string title) =>
        Task.FromResult(_inner.Confirm(message, title));
}
