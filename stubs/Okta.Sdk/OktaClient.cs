// Stand-in for Okta.Sdk (no registry serves it): the users and applications clients, asking the Okta domain.
namespace Okta.Sdk;

public class OktaClient
{
    public OktaClient(Configuration.OktaClientConfiguration configuration)
    {
        Users = new UsersClient(configuration.OktaDomain);
        Applications = new ApplicationsClient(configuration.OktaDomain);
    }

    public UsersClient Users { get; }

    public ApplicationsClient Applications { get; }
}

public class UsersClient
{
    private readonly string oktaDomain;

    internal UsersClient(string oktaDomain)
    {
        this.oktaDomain = oktaDomain;
    }

    /// <summary>
    /// Users whose first name, last name or email starts with q; limit is a page size, and the whole list is one page.
    /// </summary>
    public IAsyncEnumerable<User> ListUsers(string q, string after, int limit)
    {
        return OktaApi.List<User>(oktaDomain, "/api/v1/users", q);
    }

    /// <summary>
    /// The user of the id; an unknown id fails with the domain's 404.
    /// </summary>
    public async Task<User> GetUserAsync(string id)
    {
        var user = await OktaApi.GetAsync<User>(oktaDomain, "/api/v1/users/" + Uri.EscapeDataString(id));
        user.OktaDomain = oktaDomain;
        return user;
    }
}

public class ApplicationsClient
{
    private readonly string oktaDomain;

    internal ApplicationsClient(string oktaDomain)
    {
        this.oktaDomain = oktaDomain;
    }

    /// <summary>
    /// Applications whose name starts with q.
    /// </summary>
    public IAsyncEnumerable<Application> ListApplications(string q, string after, int limit)
    {
        return OktaApi.List<Application>(oktaDomain, "/api/v1/apps", q);
    }
}
