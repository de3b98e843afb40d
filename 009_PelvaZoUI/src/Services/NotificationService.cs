using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using PelvaZo.Domain.Interfaces;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Services;

/// <summary>
/// Shows non-blocking toasts: each message is added to <see cref="Notifications"/>, which the main
/// window lists, and removed again once its duration has passed.
/// </summary>
public sealed class NotificationService : INotificationService
{
    public ObservableCollection<NotificationToastViewModel> Notifications { get; } = [];

    public void Show(string message, NotificationType type = NotificationType.Info, int durationMs = 3000)
    {
        // Callers may run on any thread; the bound collection is only changed on the UI thread.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        dispatcher.InvokeAsync(() =>
        {
            var toast = new NotificationToastViewModel(message, type);
            Notifications.Add(toast);
            // A duration of zero or less keeps the toast until it is dismissed.
            if (durationMs <= 0) return;
            var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(durationMs) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Notifications.Remove(toast);
            };
            timer.Start();
        });
    }
}
