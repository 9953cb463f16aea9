// Stand-in for Okta.Sdk (no registry serves it): the user, group and application resources the callers read.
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

/// <summary>
/// A group's id is its name in the directory file.
/// </summary>
internal sealed record Group(string Id, GroupProfile Profile) : IGroup
{
    public Group(string name) : this(name, new GroupProfile { Name = name })
    {
    }
}

public class UserProfile
{
    public string Email { get; init; }
}

public class User
{
    internal User(DirectoryUser user)
    {
        Id = user.Id;
        Status = user.Status;
        Profile = new UserProfile { Email = user.Email };
        Groups = user.Groups.Select(g => (IGroup)new Group(g)).ToAsyncEnumerable();
    }

    public string Id { get; }

    /// <summary>
    /// ACTIVE, SUSPENDED and so on, as the directory file gives it.
    /// </summary>
    public string Status { get; }

    public UserProfile Profile { get; }

    public IAsyncEnumerable<IGroup> Groups { get; }
}

public record ApplicationGroupAssignment(string Id);

public class Application
{
    private readonly OktaDirectory directory;
    private readonly DirectoryApplication application;

    internal Application(OktaDirectory directory, DirectoryApplication application)
    {
        this.directory = directory;
        this.application = application;
    }

    /// <summary>
    /// The groups assigned to the application whose name starts with q; each assignment's Id is the group's id.
    /// </summary>
    public IAsyncEnumerable<ApplicationGroupAssignment> ListGroupAssignments(string q, string after, int limit)
    {
        return application.Groups.Where(g => OktaDirectory.Matches(q, g))
            .Select(g => new ApplicationGroupAssignment(g)).ToAsyncEnumerable();
    }

    /// <summary>
    /// Users in a group assigned to the application whose first name, last name or email starts with q.
    /// </summary>
    public IAsyncEnumerable<User> ListApplicationUsers(string q, string queryScope, string after, int limit)
    {
        return directory.Users
            .Where(u => u.Groups.Intersect(application.Groups).Any() && OktaDirectory.Matches(q, u.FirstName, u.LastName, u.Email))
            .Select(u => new User(u)).ToAsyncEnumerable();
    }
}
