// Stand-in for Okta.Sdk.Abstractions (no registry serves it): a resource read by key, as an authentication response's embedded objects.
namespace Okta.Sdk.Abstractions;

public class BaseResource : Dictionary<string, object>
{
}
