/*
 * Describes detected drives by path, label, capacity and format, and carries attach or detach
 * notifications keyed by root path.
 */
using System;

namespace PelvaZo.Domain.Interfaces;

public record DetectedDevice(
    string RootPath,
    string Label,
    long TotalBytes,
    long FreeBytes,
    string DriveFormat
);

public sealed class DeviceChangedEventArgs : EventArgs
{
    public DeviceChangedEventArgs(string rootPath, bool isAttached)
    {
        RootPath = rootPath;
        IsAttached = isAttached;
    }

    public string RootPath { get; }
    /// <summary>
    /// False means the device at RootPath was removed.
    /// </summary>
    public bool IsAttached { get; }
}
