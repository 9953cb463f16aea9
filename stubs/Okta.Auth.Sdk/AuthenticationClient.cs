// Stand-in for Okta.Auth.Sdk (no registry serves it): primary authentication against the local directory file that OktaDomain names.
using System.Net;
using Okta.Sdk;
using Okta.Sdk.Abstractions;
using Okta.Sdk.Abstractions.Configuration;

namespace Okta.Auth.Sdk;

public class AuthenticationClient
{
    private readonly string oktaDomain;

    public AuthenticationClient(OktaClientConfiguration configuration)
    {
        oktaDomain = configuration.OktaDomain;
    }

    /// <summary>
    /// An unknown login or a wrong password fails as Okta's 401 does, with an exception; a matching
    /// user gets SUCCESS when ACTIVE and otherwise their status (e.g. LOCKED_OUT) as the answer.
    /// </summary>
    public Task<AuthenticationResponse> AuthenticateAsync(AuthenticateOptions options)
    {
        var user = OktaDirectory.Load(oktaDomain).Users.FirstOrDefault(u =>
            string.Equals(u.Login, options.Username, StringComparison.OrdinalIgnoreCase) && u.Password == options.Password)
            ?? throw new HttpRequestException("Authentication failed", null, HttpStatusCode.Unauthorized);

        return Task.FromResult(new AuthenticationResponse
        {
            AuthenticationStatus = new AuthenticationStatus(user.Status == "ACTIVE" ? "SUCCESS" : user.Status),
            Embedded = new BaseResource { ["user"] = new Dictionary<string, object> { ["id"] = user.Id } },
        });
    }
}

public class AuthenticateOptions
{
    public string Username { get; set; }

    public string Password { get; set; }
}

public class AuthenticationResponse
{
    public AuthenticationStatus AuthenticationStatus { get; init; }

    public BaseResource Embedded { get; init; }
}

public record AuthenticationStatus(string Value);
