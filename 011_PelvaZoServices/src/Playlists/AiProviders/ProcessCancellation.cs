using System.ComponentModel;
using System.Diagnostics;

namespace PelvaZo.Services.Playlists.AiProviders;

/// <summary>
/// Shared cancellation helper for CLI-based prompt-to-playlist providers:
/// kill the child process when the request is cancelled.
/// </summary>
internal static class ProcessCancellation
{
    internal static CancellationTokenRegistration KillOnCancel(Process process, CancellationToken cancellationToken)
    {
        // The static lambda gets the process through the state argument, so no closure is
        // allocated.
        return cancellationToken.Register(static state =>
        {
            var proc = (Process)state!;
            try
            {
                if (!proc.HasExited)
                {
                    // The whole process tree is killed so that children started by the tool do not
                    // keep running after cancellation.
                    proc.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
                // The process has already exited.
            }
            catch (Win32Exception)
            {
                // The process could not be terminated.
            }
        }, process);
    }
}
