// Stand-in for Okta.Sdk (no registry serves it): the client settings; OktaDomain is the web address of the Okta domain (stubs/SignInServer).
namespace Okta.Sdk.Configuration;

public class OktaClientConfiguration
{
    public string ClientId { get; set; }

    public string OktaDomain { get; set; }

    public string Token { get; set; }
}
