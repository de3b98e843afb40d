/*
 * Runs an action on the Avalonia UI thread so callers can await it.
 */
using Avalonia.Threading;
using PelvaZo.Presentation.Services;

namespace PelvaZo.UI.Avalonia.Services;

public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public async Task InvokeAsync(Action action)
    {
        await Dispatcher.UIThread.InvokeAsync(action);
    }
}
