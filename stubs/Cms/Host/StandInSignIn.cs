// Stand-in for the CMS host's sign-in: the signed-in user (name, roles, authentication type) comes from
// configuration "CmsStandIn:User", and the request headers X-StandIn-User, X-StandIn-Roles (comma
// separated) and X-StandIn-AuthType override it.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.StandIn;

public class StandInSignIn : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "StandIn";
    private readonly IConfiguration _configuration;

    public StandInSignIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
        : base(options, logger, encoder) => _configuration = configuration;

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? Read(string header, string key) => Request.Headers.TryGetValue(header, out var value) ? value.ToString() : _configuration[$"CmsStandIn:User:{key}"];

        var name = Read("X-StandIn-User", "Name");
        if (string.IsNullOrEmpty(name))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var claims = (Read("X-StandIn-Roles", "Roles") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(role => new Claim(ClaimTypes.Role, role))
            .Append(new Claim(ClaimTypes.Name, name));
        var identity = new ClaimsIdentity(claims, Read("X-StandIn-AuthType", "AuthenticationType") ?? SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
