using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// P1's authentication scheme. Its routes check their own tokens and sign no one in, so it
/// authenticates nothing; it is there so that a route's Results.Forbid() answers 403.
/// </summary>
public sealed class EdgeRefusalAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "EdgeRefusal";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync() => Task.FromResult(AuthenticateResult.NoResult());
}
