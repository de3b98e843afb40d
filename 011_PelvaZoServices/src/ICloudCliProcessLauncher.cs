using System.Diagnostics;

namespace PelvaZo.Services;

/// <summary>
/// Starts external cloud CLI processes without routing through <c>Process.Start</c> directly.
/// </summary>
public interface ICloudCliProcessLauncher
{
    /// <summary>Starts the process or throws from <see cref="Process.Start(ProcessStartInfo)"/>.</summary>
    Process Start(ProcessStartInfo startInfo);
}
