// Stand-in for Okta.Sdk (no registry serves it): the local directory file the stand-in answers from in place of an Okta tenant.
using System.Text.Json;

namespace Okta.Sdk;

internal sealed class OktaDirectory
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public List<DirectoryUser> Users { get; set; } = [];

    public List<DirectoryApplication> Applications { get; set; } = [];

    /// <summary>
    /// Reads the directory file named by OktaDomain, a local path or a file:// URI, afresh on each call.
    /// </summary>
    public static OktaDirectory Load(string oktaDomain)
    {
        var path = Uri.TryCreate(oktaDomain, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : oktaDomain;
        return JsonSerializer.Deserialize<OktaDirectory>(File.ReadAllText(path), Options);
    }

    /// <summary>
    /// A search q matches when any value starts with it, ignoring case; a null q matches everything.
    /// </summary>
    public static bool Matches(string q, params string[] values)
    {
        return q == null || values.Any(v => v != null && v.StartsWith(q, StringComparison.OrdinalIgnoreCase));
    }
}

internal sealed class DirectoryUser
{
    public string Id { get; set; }

    public string Login { get; set; }

    public string Email { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Status { get; set; }

    public string Password { get; set; }

    public List<string> Groups { get; set; } = [];
}

internal sealed class DirectoryApplication
{
    public string Name { get; set; }

    public List<string> Groups { get; set; } = [];
}
