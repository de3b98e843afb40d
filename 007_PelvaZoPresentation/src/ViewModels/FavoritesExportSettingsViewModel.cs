/*
 * Shows the Favorites export state of one destination as two display strings and offers a retry
 * command. For a local library with a coordinator, the constructor subscribes to status events and
 * renders the current status. Otherwise it sets a fixed message and retry is unavailable. Each
 * event is marshalled through the dispatcher before being formatted by Apply. Dispose sets the
 * flag that callbacks check, unsubscribes and cancels any running retry.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Per-destination Favorites export status. Subscribes to the coordinator; every status change
/// is marshalled through the injected <see cref="IUiDispatcher"/> before it is rendered.
/// </summary>
public sealed partial class FavoritesExportSettingsViewModel : ObservableObject, IDisposable
{
    private readonly IFavoritesExportCoordinator? _coordinator;
    private readonly IUiDispatcher _dispatcher;
    private bool _disposed;

    public bool IsLocal { get; }

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private string lastSuccessText = string.Empty;

    public FavoritesExportSettingsViewModel(
        IFavoritesExportCoordinator? coordinator,
        IUiDispatcher dispatcher,
        IRemoteModeGate? mode = null)
    {
        _coordinator = coordinator;
        _dispatcher = dispatcher;
        // A missing gate counts as local, so only a gate that reports remote turns automatic
        // export off.
        IsLocal = mode is null || !mode.IsRemote;

        if (IsLocal && coordinator is not null)
        {
            coordinator.StatusChanged += OnStatus;
            Apply(coordinator.Status);
        }
        else
        {
            StatusText = IsLocal
                ? "Disabled"
                : "Automatic Favorites export is available for the local library only. Manual remote export saves on this computer.";
        }
    }

    /// <summary>
    /// Ignores the event argument and re-reads the coordinator's status on the UI thread, so a late
    /// event still renders the newest state; the flag check inside the delegate covers disposal
    /// between the event and the marshal.
    /// </summary>
    private async void OnStatus(object? sender, FavoritesExportStatus status)
    {
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (!_disposed && _coordinator is not null)
                {
                    Apply(_coordinator.Status);
                }
            });
        }
        catch (TaskCanceledException)
        {
            // The UI scheduler shut down between event and marshal — nothing left to render.
        }
    }

    private void Apply(FavoritesExportStatus status)
    {
        // Any state other than the four named ones gets the failure text; for example, Running
        // with destination D:\Fav renders "Running — D:\Fav".
        StatusText = status.State switch
        {
            FavoritesExportState.Disabled => "Disabled",
            FavoritesExportState.Pending => "Pending",
            FavoritesExportState.Running => "Running",
            FavoritesExportState.Current => "Current",
            _ => "Failed: " + status.Error,
        };
        if (!string.IsNullOrWhiteSpace(status.DestinationPath))
        {
            StatusText = StatusText + " — " + status.DestinationPath;
        }

        // The UTC timestamp is shown in local time using the short general date-time pattern.
        LastSuccessText = status.LastSuccessfulExportUtc is { } ts
            ? "Last successful export this session: " + ts.ToLocalTime().ToString("g")
            : "No successful export to this destination this session.";
    }

    private bool CanRetry() => IsLocal && !_disposed && _coordinator is not null;

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private async Task RetryAsync(System.Threading.CancellationToken ct)
    {
        // Checked again because the command can be executed without consulting CanExecute first.
        if (!CanRetry())
        {
            return;
        }

        try
        {
            await _coordinator!.RetryAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // VM disposed mid-retry.
        }
        catch (Exception ex)
        {
            // Other failures replace the status text, except once the view model is disposed.
            if (!_disposed)
            {
                StatusText = "Failed: " + ex.Message;
            }
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_coordinator is not null)
        {
            _coordinator.StatusChanged -= OnStatus;
        }

        // Cancel signals the token given to RetryAsync, and the notification re-queries CanRetry,
        // which now returns false.
        RetryCommand.Cancel();
        RetryCommand.NotifyCanExecuteChanged();
    }
}
