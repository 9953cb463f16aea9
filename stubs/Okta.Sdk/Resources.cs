// Stand-in for Okta.Sdk (no registry serves it): the user, group and application resources the callers read, as the Okta domain sends them.
namespace Okta.Sdk;

public interface IGroup
{
    string Id { get; }

    GroupProfile Profile { get; }
}

public class GroupProfile
{
    public string Name { get; init; }
}

internal sealed class Group : IGroup
{
    public string Id { get; init; }

    public GroupProfile Profile { get; init; }
}

public class UserProfile
{
    public string Email { get; init; }
}

public class User
{
    public string Id { get; init; }

    /// <summary>
    /// ACTIVE, SUSPENDED and so on, as the directory gives it.
    /// </summary>
    public string Status { get; init; }

    public UserProfile Profile { get; init; }

    /// <summary>
    /// The user's groups, asked for when enumerated.
    /// </summary>
    public IAsyncEnumerable<IGroup> Groups => OktaApi.List<Group>(OktaDomain, $"/api/v1/users/{Uri.EscapeDataString(Id)}/groups");

    internal string OktaDomain { get; set; }
}

public record ApplicationGroupAssignment(string Id);

public class Application
{
    /// <summary>
    /// The application's id; the sign-in stand-in gives its name.
    /// </summary>
    public string Id { get; init; }

    internal string OktaDomain { get; set; }

    /// <summary>
    /// The groups assigned to the application whose name starts with q; each assignment's Id is the group's id.
    /// </summary>
    public IAsyncEnumerable<ApplicationGroupAssignment> ListGroupAssignments(string q, string after, int limit)
    {
        return OktaApi.List<ApplicationGroupAssignment>(OktaDomain, $"/api/v1/apps/{Uri.EscapeDataString(Id)}/groups", q);
    }

    /// <summary>
    /// Users in a group assigned to the application whose first name, last name or email starts with q.
    /// </summary>
    public IAsyncEnumerable<User> ListApplicationUsers(string q, string queryScope, string after, int limit)
    {
        return OktaApi.List<User>(OktaDomain, $"/api/v1/apps/{Uri.EscapeDataString(Id)}/users", q);
    }
}
