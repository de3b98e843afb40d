/*
 * Starts a process from an executable and argument list, returning it as ITranscodingProcess.
 */
namespace PelvaZo.Remote.Server.Transcoding;

public interface ITranscodingProcessFactory
{
    ITranscodingProcess Start(string executable, IReadOnlyList<string> arguments);
}
