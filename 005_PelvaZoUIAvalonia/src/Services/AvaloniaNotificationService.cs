using System.Collections.ObjectModel;
using Avalonia.Threading;
using PelvaZo.Domain.Interfaces;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Services;

/// <summary>
/// Notification service that shows transient messages.
/// Exposes the current notifications as an observable collection for the UI to display.
/// </summary>
public sealed class AvaloniaNotificationService : INotificationService, IDisposable
{
    private readonly ObservableCollection<NotificationToastViewModel> _notifications = [];
    private readonly object _lock = new();

    public ObservableCollection<NotificationToastViewModel> Notifications => _notifications;

    public void Show(string message, NotificationType type = NotificationType.Info, int durationMs = 3000)
    {
        var item = new NotificationToastViewModel(message, type);

        lock (_lock)
        {
            _notifications.Add(item);
        }

        // Auto-remove after duration
        if (durationMs > 0)
        {
            // AutoReset is false so the timer fires once, and the handler disposes it afterwards.
            // A duration of zero or less keeps the notification until Dispose clears it.
            var timer = new System.Timers.Timer(durationMs) { AutoReset = false };
            timer.Elapsed += (_, _) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    lock (_lock)
                    {
                        // Elapsed runs on a timer thread, so the removal is posted to the interface
                        // thread and happens under the same lock as Show; removing an item already
                        // cleared by Dispose does nothing.
                        _notifications.Remove(item);
                    }
                });

                timer.Dispose();
            };
            timer.Start();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Pending timers are not stopped here; any that fire later find their item gone and
            // only dispose themselves.
            _notifications.Clear();
        }
    }
}
