using System.Windows;
using PelvaZo.Presentation.Services;

namespace PelvaZo.UI.Services;

/// <summary>
/// Runs actions on the WPF application's dispatcher thread.
/// </summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    public Task InvokeAsync(Action action) =>
        Application.Current.Dispatcher.InvokeAsync(action).Task;
}
