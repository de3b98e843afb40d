/*
 * Creates and starts a process from the given start info, disposing the Process object and
 * rethrowing if starting fails.
 */
using System.Diagnostics;

namespace PelvaZo.Services;

public sealed class SystemCloudCliProcessLauncher : ICloudCliProcessLauncher
{
    public Process Start(ProcessStartInfo startInfo)
    {
        var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start(); return process;
        }
        catch
        {
            process.Dispose(); throw;
        }
    }
}
