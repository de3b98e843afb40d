using System.Net;

namespace PelvaZo.Remote.Client;

/// <summary>
/// The server refused the device token (401 or 403), for example after the device was revoked.
/// </summary>
public sealed class RemoteAuthException : Exception
{
    public RemoteAuthException(HttpStatusCode statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
