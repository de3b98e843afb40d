/*
 * Lists the two bind modes the server accepts: Loopback and Lan.
 */
namespace PelvaZo.Remote.Server;

public enum RemoteServerBindMode
{
    Loopback,
    Lan,
}
