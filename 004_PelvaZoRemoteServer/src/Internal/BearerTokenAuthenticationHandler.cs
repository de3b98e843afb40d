using System.Globalization;
using System.Security.Claims;
using System.Text.Encodings.Web;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Bearer-token authentication scheme. Looks for <c>Authorization: Bearer &lt;token&gt;</c>
/// in HTTP headers and, for SignalR's WebSocket fallback, in the <c>access_token</c> query
/// string. Validation goes through <see cref="ITokenService"/>.
///
/// A successfully validated request becomes a
/// <see cref="ClaimsPrincipal"/> carrying the token id (claim type
/// <see cref="TokenIdClaim"/>) and a friendly name (claim type
/// <see cref="TokenNameClaim"/>).
/// </summary>
internal sealed class BearerTokenAuthenticationHandler : AuthenticationHandler<BearerTokenSchemeOptions>
{
    public const string SchemeName = "PelvaZoBearer";

    /// <summary>Claim type the hub reads to identify the calling remote.</summary>
    public const string TokenIdClaim = "pelvazo:token-id";

    /// <summary>Claim type carrying the calling remote's friendly name.</summary>
    public const string TokenNameClaim = "pelvazo:token-name";

    private readonly ITokenService _tokens;
    private readonly AuthFailureRateLimiter _limiter;
    private readonly RemoteServerMetrics _metrics;

    /// <summary>Creates a new instance.</summary>
    public BearerTokenAuthenticationHandler(
        IOptionsMonitor<BearerTokenSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ITokenService tokens,
        AuthFailureRateLimiter limiter,
        RemoteServerMetrics metrics)
        : base(options, logger, encoder)
    {
        _tokens = tokens;
        _limiter = limiter;
        _metrics = metrics;
    }

    /// <inheritdoc />
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Connections without a remote address all share the "unknown" bucket, so their failures
        // throttle each other.
        var ip = Context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        // Checked before the token is read, so a blocked address never reaches ValidateAsync.
        if (_limiter.IsBlocked(ip))
        {
            _metrics.AuthRateLimited();
            RemoteServerLog.AuthRateLimited(Logger, ip);
            return AuthenticateResult.Fail("Rate limited.");
        }

        string? presented = null;
        var header = Request.Headers.Authorization.ToString();
        // The prefix match is case-sensitive "Bearer " with one space. Any other header value
        // falls through to the query-string check, which only applies on hub paths.
        if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            presented = header.Substring("Bearer ".Length).Trim();
        }
        else if (IsHubPath(Request.Path))
        {
            // Browsers can't set Authorization on a WebSocket upgrade request, so SignalR
            // clients fall back to the access_token query string. Restrict it to hub
            // endpoints so the token never shows up in arbitrary URLs / referer logs.
            var queryToken = Request.Query["access_token"].ToString();
            if (!string.IsNullOrEmpty(queryToken))
            {
                presented = queryToken;
            }
        }

        // NoResult rather than Fail: nothing is recorded against the IP, and authorization decides
        // what an anonymous request may do.
        if (string.IsNullOrEmpty(presented))
        {
            return AuthenticateResult.NoResult();
        }

        var token = await _tokens.ValidateAsync(presented, ip, Context.RequestAborted).ConfigureAwait(false);
        if (token is null)
        {
            // Only tokens that were presented and rejected count toward the rate limit.
            _limiter.RecordFailure(ip);
            _metrics.AuthFailure();
            RemoteServerLog.AuthFailure(Logger, ip, HashForLog(presented));
            return AuthenticateResult.Fail("Invalid token.");
        }

        // A success wipes the address's failure history.
        _limiter.Reset(ip);
        _metrics.AuthSuccess();
        RemoteServerLog.AuthSuccess(Logger, token.Id, token.Name, ip);

        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, $"remote-token-{token.Id}"),
            new Claim(TokenIdClaim, token.Id.ToString(CultureInfo.InvariantCulture)),
            new Claim(TokenNameClaim, token.Name)
        }, SchemeName);
        var principal = new ClaimsPrincipal(identity);

        return AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
    }

    /// <summary>
    /// A request without a valid token gets 401 with a problem body of type
    /// <see cref="ProblemCodes.Unauthorized"/>, like the API's other errors.
    /// </summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties) =>
        Results.Problem("A valid device token is required.", statusCode: StatusCodes.Status401Unauthorized,
            title: "Unauthorized", type: ProblemCodes.Unauthorized).ExecuteAsync(Context);

    private static bool IsHubPath(PathString path) =>
        path.StartsWithSegments("/hub/v1", StringComparison.OrdinalIgnoreCase);

    private static string HashForLog(string token)
    {
        // Never log the plain token. Use the first 4 bytes of its SHA256 as hex as a
        // short correlation id - the operator can grep audit logs against this.
        if (string.IsNullOrEmpty(token))
        {
            return "<empty>";
        }
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token));
        // 4 bytes give 8 uppercase hex characters.
        return Convert.ToHexString(bytes, 0, 4);
    }
}
