namespace PelvaZo.Remote.Server.Transcoding;

/// <summary>
/// Seam between the transcoding service and the operating system process.
/// Owning the real Process is this type's job; it is the reason the service can be
/// tested without spawning anything, and its absence is why a timed-out process
/// would have to be left to finish on its own.
/// </summary>
public interface ITranscodingProcess : IDisposable
{
    /// <summary>
    /// Carries the encoded output that the service hands back to its caller.
    /// </summary>
    Stream StandardOutput { get; }

    bool HasExited { get; }

    /// <summary>
    /// Ends the process and its children, the only sure way to stop a timed-out encoder.
    /// </summary>
    void KillTree();

    void WaitForExit();

    Task WaitForExitAsync(CancellationToken cancellationToken = default);
}
