// Stand-in for Okta.Sdk (no registry serves it): the users and applications clients, answering from the local directory file.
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
        return OktaDirectory.Load(oktaDomain).Users
            .Where(u => OktaDirectory.Matches(q, u.FirstName, u.LastName, u.Email))
            .Select(u => new User(u)).ToAsyncEnumerable();
    }

    public Task<User> GetUserAsync(string id)
    {
        var user = OktaDirectory.Load(oktaDomain).Users.FirstOrDefault(u => u.Id == id)
            ?? throw new KeyNotFoundException($"Okta user '{id}' not found.");
        return Task.FromResult(new User(user));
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
        var directory = OktaDirectory.Load(oktaDomain);
        return directory.Applications
            .Where(a => OktaDirectory.Matches(q, a.Name))
            .Select(a => new Application(directory, a)).ToAsyncEnumerable();
    }
}
