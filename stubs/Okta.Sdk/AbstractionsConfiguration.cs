// Stand-in for Okta.Sdk.Abstractions (no registry serves it): the settings the authentication client takes.
namespace Okta.Sdk.Abstractions.Configuration;

public class OktaClientConfiguration
{
    public string OktaDomain { get; set; }

    public string Token { get; set; }
}
