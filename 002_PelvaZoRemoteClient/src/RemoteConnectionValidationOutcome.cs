/*
 * Lists the results a connection validation can report; zero means success.
 */
namespace PelvaZo.Remote.Client;

public enum RemoteConnectionValidationOutcome
{
    Success = 0,
    Unauthorized = 1,
    TlsPinMismatch = 2,
    ApiVersionMismatch = 3,
    MissingCapabilities = 4,
    Unreachable = 5,
    InvalidResponse = 6
}
