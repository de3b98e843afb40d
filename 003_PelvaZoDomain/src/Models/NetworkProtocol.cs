/*
 * Network sharing protocols supported here: Daap or Upnp.
 */
namespace PelvaZo.Domain.Models;

public enum NetworkProtocol
{
    Daap,
    Upnp
}
