/*
 * Marks types that expose the gate governing writes to the server.
 */
namespace PelvaZo.Remote.Client;

public interface IRemoteWriteAware
{
    IRemoteWriteGate WriteGate { get; }
}
