/*
 * Contract for listing removable drives and raising an event when a device changes.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IDeviceDetectionService
{
    Task<List<DetectedDevice>> GetRemovableDrivesAsync(CancellationToken ct = default);
    event EventHandler<DeviceChangedEventArgs>? DeviceChanged;
}
