using Microsoft.AspNetCore.Authentication;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>Options for the bearer-token authentication scheme.</summary>
internal sealed class BearerTokenSchemeOptions : AuthenticationSchemeOptions
{
}
