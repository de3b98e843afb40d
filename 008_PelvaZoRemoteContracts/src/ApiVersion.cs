/*
 * Holds the remote API version and the route prefix built from it.
 */
namespace PelvaZo.Remote.Contracts;

public static class ApiVersion
{
    public const int Major = 1;
    /// <summary>
    /// Every RemoteRoutes template except HubPath begins with this prefix.
    /// </summary>
    public const string Prefix = "/api/v1";
}
