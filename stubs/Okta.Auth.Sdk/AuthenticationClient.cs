// Stand-in for Okta.Auth.Sdk (no registry serves it): primary authentication at the Okta domain that OktaDomain names.
using System.Net.Http.Json;
using System.Text.Json;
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
    public async Task<AuthenticationResponse> AuthenticateAsync(AuthenticateOptions options)
    {
        var response = (await OktaApi.PostAsync(oktaDomain, "/api/v1/authn", new { username = options.Username, password = options.Password })).EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        return new AuthenticationResponse
        {
            AuthenticationStatus = new AuthenticationStatus(answer.GetProperty("status").GetString()),
            Embedded = new BaseResource { ["user"] = new Dictionary<string, object> { ["id"] = answer.GetProperty("_embedded").GetProperty("user").GetProperty("id").GetString() } },
        };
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
