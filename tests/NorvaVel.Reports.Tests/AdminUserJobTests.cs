/*
 * Exercises the administration side of the program through in-memory hosts as a signed-in admin:
 * form posts to the Management and ConnectionProfiles actions, then reads of their JSON grid data
 * to check what was stored. Three class fixtures serve the tests: the default ProgramHost,
 * OktaHost with a SignInServer whose directory file a test rewrites, and MfaHost with two-factor
 * on. Post, Ok, Text and Data wrap the HTTP side, while Use and UseAsync open a service scope so a
 * test can seed or inspect data directly. EnsureTenant, PublishReport and SaveProfileAsync build
 * the rows the pages expect, and row names carry a per-test number because each fixture is shared
 * by all tests of the class.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MySql.Data.MySqlClient;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Services;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The administration jobs on users, roles, report assignments, report definitions, defined fields and
/// connection profiles, used as an admin uses them: the management pages and the
/// actions their grids and dialogs post to, through the program's host. Plus the rules they rest on:
/// a user's email domain must be an active tenant's, a defined-field name is unique, and the admin
/// pages refuse other users. The tenant rule is RegistrationTenantsService's, which reads the tenant
/// rows themselves (the registration cache is not asked), so tenants are stored as the Settings
/// page's tenant registration stores them.
/// </summary>
public class AdminUserJobTests : IClassFixture<ProgramHost>, IClassFixture<AdminUserJobTests.OktaHost>, IClassFixture<AdminUserJobTests.MfaHost>
{
    /// <summary>
    /// The mail domain of the test users; AddUser and the edit dialog accept these addresses only
    /// after EnsureTenant has stored the domain as an active tenant.
    /// </summary>
    private const string Tenant = "tenant.test";
    /// <summary>
    /// Each fixture instance is shared by all tests of the class, so anything one test stores on a
    /// host is visible to the others.
    /// </summary>
    private readonly ProgramHost host;
    private readonly OktaHost okta;
    private readonly MfaHost mfa;

    public AdminUserJobTests(ProgramHost host, OktaHost okta, MfaHost mfa)
    {
        this.host = host;
        this.okta = okta;
        this.mfa = mfa;
    }

    /// <summary>The program with Okta sign-in, against the sign-in stand-in, whose directory the test writes.</summary>
    public sealed class OktaHost : ProgramHost, IDisposable
    {
        /// <summary>
        /// The SignInServer starts with an empty directory "{}"; the Okta sync test replaces it by
        /// writing DirectoryFile.
        /// </summary>
        public SignInServer SignIn { get; } = new("{}");

        /// <summary>
        /// The SignIn initializer runs before the base constructor in C#, so SignIn.HttpsUrl is
        /// available whenever ProgramHost reads these settings.
        /// </summary>
        protected override IDictionary<string, string> Settings => new Dictionary<string, string>
        {
            ["Authentication:Method"] = "Okta",
            ["Okta:OktaDomain"] = SignIn.HttpsUrl,
            ["Okta:OktaApp"] = "NorvaVel Reports",
            ["Okta:ClientId"] = "norvavel-reports",
            ["Okta:Admin"] = "WR Admins",
            ["Okta:User"] = "WR Users",
            ["Okta:SyncUsersTimer"] = "60"
        };

        /// <summary>
        /// xUnit disposes class fixtures that implement IDisposable when the class's tests are
        /// done, which disposes the SignInServer.
        /// </summary>
        public void Dispose()
        {
            SignIn.Dispose();
        }
    }

    /// <summary>The program with two-factor sign-in.</summary>
    public sealed class MfaHost : ProgramHost
    {
        /// <summary>
        /// Only two-factor is switched on; the admin must then sign in with a code, which
        /// SignedInWithCodeAsync supplies.
        /// </summary>
        protected override IDictionary<string, string> Settings => new Dictionary<string, string> { ["Authentication:MFAEnabled"] = "true" };
    }

    [Fact]
    public async Task UsersWithPresenceAreAddedEditedAndDeletedWithTheirSchedulesReassigned()
    {
        EnsureTenant();
        // User presence is switched on in the ReportsConfiguration section, so the users grid
        // reports PresenceEnabled and IsOnline below.
        Use<IConfigurationService>(host, c => c.UpdateConfiguration("ReportsConfiguration", new Dictionary<string, string> { ["EnableUserPresence"] = "true" }));
        var admin = await host.SignedInClientAsync();
        var page = await admin.GetStringAsync("/Management/Index");
        Assert.Contains("userGridDx", page);
        Assert.Contains("addUserDx", page);
        Assert.Contains("userEditPopup", page);
        Assert.Contains("\"updateUrl\":\"/Management/UpdateUser\"", page);

        // Grid actions take the row as JSON text in a single "values" field.
        await Ok(admin, "/Management/AddDefinedField", ("values", "{\"Name\":\"Region29\",\"QueryIdentifier\":\"REGION29\"}"));
        // The create form's field picker asks with no form fields at all.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/Management/GetDefinedFields", null)).StatusCode);
        // The call just above posts a null body, meaning no form fields at all; here the new
        // field's id is found by name and used in the user form's field entries.
        var field = (await Data(admin, "/Management/GetDefinedFields")).Single(f => f.GetProperty("Name").GetString() == "Region29").GetProperty("Id").GetInt32();
        var profile = await SaveProfileAsync(admin, "Profile29", "webreports");
        // Roles are posted as role ids found by name with RoleId; carol29 gets two of them.
        var values = JsonSerializer.Serialize(new { Name = "carol29", Email = "carol29@" + Tenant, Password = "Carol@2029", RePassword = "Carol@2029", Role = new[] { RoleId(host, "Publisher"), RoleId(host, "User") } });

        // A confirmation that differs is refused; the user is added with a field value and a connection.
        var refused = await Post(admin, "/Management/AddUser", ("values", values.Replace("\"RePassword\":\"Carol@2029\"", "\"RePassword\":\"Other@2029\"")));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The indexed names newDefineFieldsIds[0].IdExp and newDefineFieldsIds[0].Value bind one
        // field value for the new user; selectedConnectionProfiles carries the profile id.
        await Ok(admin, "/Management/AddUser", ("values", values), ("newDefineFieldsIds[0].IdExp", field.ToString()), ("newDefineFieldsIds[0].Value", "North"),
            ("selectedConnectionProfiles", profile.ToString()));

        var users = await Data(admin, "/Management/GetUsers");
        var carol = users.Single(u => u.GetProperty("Name").GetString() == "carol29");
        var carolId = carol.GetProperty("CurrentId").GetString();
        // Roles come back as names; sorting them makes the check independent of their stored
        // order.
        Assert.Equal(["Publisher", "User"], carol.GetProperty("Role").EnumerateArray().Select(r => r.GetString()).Order());
        Assert.Equal([profile], carol.GetProperty("SelectedConnectionProfiles").EnumerateArray().Select(p => p.GetInt32()));
        // GetDefinedFields with a userId returns each field with that user's values in
        // UserDefinedFields; the first value is the one posted.
        Assert.Equal("North", (await Data(admin, "/Management/GetDefinedFields", ("userId", carolId)))
            .Single(f => f.GetProperty("Id").GetInt32() == field).GetProperty("UserDefinedFields")[0].GetProperty("Value").GetString());
        Assert.False(carol.GetProperty("IsOnline").GetBoolean());
        var me = users.Single(u => u.GetProperty("Name").GetString() == ProgramHost.AdminName);
        // The signed-in admin is both presence-enabled and online, while carol29, who never signed
        // in, is offline.
        Assert.True(me.GetProperty("PresenceEnabled").GetBoolean() && me.GetProperty("IsOnline").GetBoolean());

        // The edit dialog: another email, the User role only, another field value.
        Assert.Contains("userChangeEmailDx", await Text(admin, "/Management/UserUpdate", ("userId", carolId)));
        // The edit dialog's submit refuses an address outside an active tenant with 422, where
        // AddUser answers 400.
        var elsewhere = await Post(admin, "/Management/UserUpdateSubmit", ("UserId", carolId), ("Email", "carol29@elsewhere.test"), ("Roles", RoleId(host, "User")));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, elsewhere.StatusCode);
        Assert.Contains("User email domain is not valid", await elsewhere.Content.ReadAsStringAsync());
        // SelectedDefineFieldsIds keeps the field and NewDefineFieldsIds[0] gives it the value
        // South; Roles carries only the User role's id, so the answered row lists User alone.
        var updated = await Post(admin, "/Management/UserUpdateSubmit", ("UserId", carolId), ("Email", "carol.new29@" + Tenant), ("Roles", RoleId(host, "User")),
            ("SelectedDefineFieldsIds", field.ToString()), ("NewDefineFieldsIds[0].IdExp", field.ToString()), ("NewDefineFieldsIds[0].Value", "South"));
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var row = JsonDocument.Parse(await updated.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("carol.new29@" + Tenant, row.GetProperty("Email").GetString());
        Assert.Equal(["User"], row.GetProperty("Role").EnumerateArray().Select(r => r.GetString()));
        var fields = await Data(admin, "/Management/GetDefinedFields", ("userId", carolId));
        Assert.Equal("South", fields.Single(f => f.GetProperty("Id").GetInt32() == field).GetProperty("UserDefinedFields")[0].GetProperty("Value").GetString());
        // The grid's update URL changes the user with the posted CurrentId; it adds no second one.
        await Ok(admin, "/Management/UpdateUser", ("values", JsonSerializer.Serialize(new { CurrentId = carolId, Name = "carol29", Email = "carol.grid29@" + Tenant, Password = "Carol@2029", RePassword = "Carol@2029", Role = new[] { RoleId(host, "User") } })));
        // The grid update just above posts the whole row as JSON with CurrentId naming the user to
        // change; the unchanged user count shows that no second user was created.
        var listed = await Data(admin, "/Management/GetUsers");
        Assert.Equal(users.Count, listed.Count);
        Assert.Equal("carol.grid29@" + Tenant, listed.Single(u => u.GetProperty("CurrentId").GetString() == carolId).GetProperty("Email").GetString());

        // Deleting a user who has a schedule asks for the user it goes to.
        var scheduleId = Use<WebReportsDatabaseContext, int>(host, db =>
        {
            // A schedule is stored directly for carol29 so the deletion has something to reassign;
            // SaveChanges fills in its generated Id.
            var schedule = new ReportSchedule { Text = "Weekly 29", StartDate = "2026-01-05T08:00:00", EndDate = "2026-01-05T09:00:00", UserId = carolId };
            db.ReportsSchedules.Add(schedule);
            db.SaveChanges();
            return schedule.Id;
        });
        // Because carol29 owns a schedule, the check answers with a form that asks for a
        // NewUserId.
        Assert.Contains("NewUserId", await Text(admin, "/Management/CheckUserReportScheduler", ("userId", carolId)));
        // reassign set to true without a newUserId is refused with 422.
        var noTarget = await Post(admin, "/Management/DeleteUserAndReassignReportScheduler", ("userId", carolId), ("reassign", "true"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, noTarget.StatusCode);
        Assert.Contains("Please select new User", await noTarget.Content.ReadAsStringAsync());
        var adminId = me.GetProperty("CurrentId").GetString();
        // With the admin as the new owner, carol29 is deleted and the schedule's UserId becomes
        // the admin's id.
        await Ok(admin, "/Management/DeleteUserAndReassignReportScheduler", ("userId", carolId), ("reassign", "true"), ("newUserId", adminId));
        Assert.DoesNotContain(await Data(admin, "/Management/GetUsers"), u => u.GetProperty("CurrentId").GetString() == carolId);
        Assert.Equal(adminId, Use<WebReportsDatabaseContext, string>(host, db => db.ReportsSchedules.Single(s => s.Id == scheduleId).UserId));
    }

    [Fact]
    public async Task AUserWhoseEmailDomainIsNotAnActiveTenantsIsNotAdded()
    {
        // elsewhere.test, used below, has no tenant at all, while inactive.test is stored with
        // status Inactive; both must be refused.
        EnsureTenant();
        EnsureTenant("inactive.test", "Inactive");
        var admin = await host.SignedInClientAsync();

        foreach (var email in new[] { "eve@elsewhere.test", "ivy@inactive.test" })
        {
            // The user name is the part before the @, so the final check looks for eve and ivy.
            var values = JsonSerializer.Serialize(new { Name = email.Split('@')[0], Email = email, Password = "Tenant@0001", RePassword = "Tenant@0001", Role = new[] { RoleId(host, "User") } });
            var response = await Post(admin, "/Management/AddUser", ("values", values));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("User email domain is not valid", await response.Content.ReadAsStringAsync());
        }
        Assert.DoesNotContain(await Data(admin, "/Management/GetUsers"), u => u.GetProperty("Name").GetString() is "eve" or "ivy");
    }

    [Fact]
    public async Task TheAdminResetsAPasswordUnlocksAUserAndResetsTwoFactor()
    {
        // dave30 is created with the User role; the returned user supplies the Id the dialogs
        // take.
        var dave = await host.CreateUserAsync("dave30", "Dave@0030", "User");
        var admin = await host.SignedInClientAsync();
        // Five failed sign-ins lock the account out (Authentication:MaxFailedAccessAttempts), counted as the sign-in counts them.
        await UseAsync<UserManager<IdentityUser>>(host, async users =>
        {
            // AccessFailedAsync is Identity's own failure counter, so the lockout comes from the
            // same rule a failed sign-in applies.
            for (var i = 0; i < 5; i++)
                await users.AccessFailedAsync(await users.FindByIdAsync(dave.Id));
        });
        // The password dialog shows the lockout end, which confirms that the failures locked the
        // account.
        var dialog = await Text(admin, "/Management/UserPasswordChange", ("userId", dave.Id));
        Assert.Contains("Locked out until", dialog);
        Assert.Contains("userPasswordDx", dialog);
        // The successful sign-in with the new password further down also shows that the unlock
        // took effect.
        await Ok(admin, "/Management/UserUnlock", ("userId", dave.Id));

        // A differing confirmation is refused with 422.
        var mismatch = await Post(admin, "/Management/UserPasswordChangeSubmit", ("UserId", dave.Id), ("Password", "Dave@0031"), ("RePassword", "Dave@0032"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, mismatch.StatusCode);
        Assert.Contains("should match", await mismatch.Content.ReadAsStringAsync());
        await Ok(admin, "/Management/UserPasswordChangeSubmit", ("UserId", dave.Id), ("Password", "Dave@0031"), ("RePassword", "Dave@0031"), ("ForcePasswordChange", "true"));
        // The sign-in still redirects to /Reports; the forced change is kept as a
        // FORCE_PASSWORD_CHANGE claim on the user, which the check below reads.
        var signIn = await host.SignInAsync(host.Client(), "dave30", "Dave@0031");
        Assert.Equal("/Reports", signIn.Headers.Location?.OriginalString);
        Assert.True(await UseAsync<UserManager<IdentityUser>, bool>(host, async users =>
            (await users.GetClaimsAsync(await users.FindByIdAsync(dave.Id))).Any(c => c.Type == WebReportsKeys.Claims.FORCE_PASSWORD_CHANGE)));

        // Two-factor: on the host with MFA on, the admin (signed in with a code) resets a user's authenticator.
        var mfaAdmin = await SignedInWithCodeAsync(mfa);
        // The admin was signed in with a code on the MFA host just above; erin30 is a separate
        // User on that host.
        var erin = await mfa.CreateUserAsync("erin30", "Erin@0030", "User");
        // erin30's authenticator key is set and two-factor enabled directly, as if she had
        // enrolled.
        await UseAsync<UserManager<IdentityUser>>(mfa, async users =>
        {
            var user = await users.FindByIdAsync(erin.Id);
            await users.ResetAuthenticatorKeyAsync(user);
            await users.SetTwoFactorEnabledAsync(user, true);
        });
        // ResetMFA turns two-factor off and clears the authenticator key, as the checks below
        // show.
        await Ok(mfaAdmin, "/Management/ResetMFA", ("userId", erin.Id));
        await UseAsync<UserManager<IdentityUser>>(mfa, async users =>
        {
            var user = await users.FindByIdAsync(erin.Id);
            Assert.False(await users.GetTwoFactorEnabledAsync(user));
            Assert.Null(await users.GetAuthenticatorKeyAsync(user));
        });
    }

    [Fact]
    public async Task InvitedUsersGetAnActivationMail()
    {
        EnsureTenant();
        var admin = await host.SignedInClientAsync();
        // The invite dialog is opened first, as the page opens it.
        Assert.Contains("emailsDx", await Text(admin, "/Management/InviteUsers"));
        var userRole = RoleId(host, "User");

        // Without an email profile no invitation is made.
        var refused = await Post(admin, "/Management/InviteUsersSubmit", ("emails", "frank31@" + Tenant), ("roles", userRole));
        // No other test of this class stores an email profile on this host, so this refusal does
        // not depend on test order.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        Assert.Contains("Please configure your Email Profile first", await refused.Content.ReadAsStringAsync());

        // This test's own sink is disposed when the test ends; the profile stored next points SMTP
        // at its port.
        using var sink = new MailSink();
        Use<IEmailProfileService>(host, profiles => profiles.UpdateEmailProfile(new EmailProfileViewModel
        {
            SmtpServer = "127.0.0.1",
            Port = sink.SmtpPort.ToString(),
            SmtpLogin = "mailer",
            SmtpPassword = "secret",
            FromEmail = "reports@norvavel.test"
        }));
        // Addresses are separated by semicolons, with spaces and a trailing separator accepted;
        // two invitations result.
        await Ok(admin, "/Management/InviteUsersSubmit", ("emails", $"frank31@{Tenant}; gina31@{Tenant};"), ("roles", userRole));

        // WaitForAsync waits for two mails; their recipients are sorted before comparing, so
        // arrival order does not matter.
        var mails = await sink.WaitForAsync(2);
        Assert.Equal(["frank31@" + Tenant, "gina31@" + Tenant], mails.Select(m => m.To.Mailboxes.Single().Address).Order());
        foreach (var mail in mails)
        {
            Assert.Equal("WebReports - Account activation", mail.Subject);
            // Either body may hold the activation link, hence HtmlBody ?? TextBody.
            Assert.Contains("/Home/Activation/?e=", mail.HtmlBody ?? mail.TextBody);
        }
        await UseAsync<UserManager<IdentityUser>>(host, async users =>
        {
            // The invited account exists before activation: its email is unconfirmed and it
            // already holds the role given in the invitation.
            var frank = await users.FindByEmailAsync("frank31@" + Tenant);
            Assert.False(frank.EmailConfirmed);
            Assert.True(await users.IsInRoleAsync(frank, "User"));
        });
    }

    [Fact]
    public async Task ActiveDirectoryUsersAreImportedOnlyUnderWindowsSignIn()
    {
        var admin = await host.SignedInClientAsync();
        var userRole = RoleId(host, "User");

        // Outside Windows sign-in the domain list is empty and picked accounts create no users.
        Assert.Empty(await Data(admin, "/Management/GetUsersFromDomain"));
        // Posting neither accounts nor roles is answered with 400.
        var nothing = await Post(admin, "/Management/AssignDomainUsers");
        Assert.Equal(HttpStatusCode.BadRequest, nothing.StatusCode);
        Assert.Contains("Please provide users account and default roles.", await nothing.Content.ReadAsStringAsync());
        // With an account and a role the action answers success, yet the check below finds no user
        // for CORP\kim32.
        await Ok(admin, "/Management/AssignDomainUsers", ("selectedUsersIds", @"CORP\kim32"), ("roles", userRole));
        Assert.Null(await UseAsync<UserManager<IdentityUser>, IdentityUser>(host, users => users.FindByNameAsync(@"CORP\kim32")));

        // The service the Windows branch calls, with a domain configured: no domain controller
        // answers here, so the list stays empty and no account is made.
        using var scope = host.Host.Services.CreateScope();
        // The service is built by hand from the host's scoped services, with Options.Create for
        // the domain and a NullLogger.
        var services = scope.ServiceProvider;
        var windows = new WindowsAuthenticationService(services.GetRequiredService<UserManager<IdentityUser>>(), services.GetRequiredService<RoleManager<IdentityRole>>(),
            services.GetRequiredService<ITaskQueueFactory>(), Options.Create(new ActiveDirectoryOptions { Domain = "CORP" }), NullLogger<WindowsAuthenticationService>.Instance);
        Assert.Empty(windows.GetDomainUsers());
        // Two accounts of different domains, the User role id and an empty last argument; no
        // account is created for CORP\kim32.
        await windows.CreateUsersFromWindowsAccountAsync([new InviteEmail { Value = @"CORP\kim32" }, new InviteEmail { Value = @"OTHER\lee32" }], [userRole], "");
        Assert.Null(await services.GetRequiredService<UserManager<IdentityUser>>().FindByNameAsync(@"CORP\kim32"));
    }

    [Fact]
    public async Task UsersAreSyncedFromOkta()
    {
        // The default host does not sign in through Okta, and synchronising there is refused with
        // 400.
        var refused = await Post(await host.SignedInClientAsync(), "/Management/SyncUsers");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        // The Okta directory: the signed-in admin, a new user of an application group, and no "gone33".
        await okta.CreateUserAsync("okta.admin33", "Okta@0033", "Admin");
        // gone33 gets a local account so the sync has a user to remove that the directory does not
        // list.
        await okta.CreateUserAsync("gone33", "Gone@0033", "User");
        // The anonymous object serialises with the lower-case property names of the directory
        // format, the same shape as the literal directories in AccountJobTests.
        File.WriteAllText(okta.SignIn.DirectoryFile, JsonSerializer.Serialize(new
        {
            users = new[]
            {
                new { id = "00u1", login = "okta.admin33@example.com", email = "okta.admin33@example.com", firstName = "Okta", lastName = "Admin", status = "ACTIVE", password = "x", groups = new[] { "WR Admins" } },
                new { id = "00u2", login = "new33@example.com", email = "new33@example.com", firstName = "New", lastName = "User", status = "ACTIVE", password = "x", groups = new[] { "WR Users" } }
            },
            applications = new[] { new { name = "NorvaVel Reports", groups = new[] { "WR Admins", "WR Users" } } }
        }));
        // The admin's client signs in with the local account created above.
        var admin = await okta.SignedInClientAsync("okta.admin33", "Okta@0033");
        await Ok(admin, "/Management/SyncUsers");

        // After the sync, new33 exists with the User role of its group, the admin keeps only
        // Admin, and gone33, missing from the directory, is gone.
        await UseAsync<UserManager<IdentityUser>>(okta, async users =>
        {
            var added = await users.FindByEmailAsync("new33@example.com");
            Assert.Equal(["User"], await users.GetRolesAsync(added));
            Assert.Equal(["Admin"], await users.GetRolesAsync(await users.FindByNameAsync("okta.admin33")));
            Assert.Null(await users.FindByNameAsync("gone33"));
        });
    }

    [Fact]
    public async Task RolesAreAddedGivenMembersAndDeleted()
    {
        var admin = await host.SignedInClientAsync();
        Assert.Contains("roleGridDx", await admin.GetStringAsync("/Management/Roles"));
        // A role is added by posting its name as Value in the JSON "values" field; RoleId then
        // finds its id by name.
        await Ok(admin, "/Management/AddRole", ("values", "{\"Value\":\"Auditors34\"}"));
        var roleId = RoleId(host, "Auditors34");
        Assert.Contains(await Data(admin, "/Management/GetRoles"), r => r.GetProperty("Id").GetString() == roleId);
        var hank = await host.CreateUserAsync("hank34", "Hank@0034", "User");

        // The members dialog is requested with both role id and role name.
        var members = await Text(admin, "/Management/AddUsersToRole", ("roleId", roleId), ("roleName", "Auditors34"));
        Assert.Contains("roleUsersGridDx", members);
        Assert.Contains("\"roleId\":function", members);
        // selectedUsersIds carries the users to put in the role.
        await Ok(admin, "/Management/AssignUsersToRole", ("roleId", roleId), ("selectedUsersIds", hank.Id));
        Assert.True((await Data(admin, "/Management/GetUsersInRole", ("roleId", roleId))).Single(u => u.GetProperty("CurrentId").GetString() == hank.Id).GetProperty("IsInRole").GetBoolean());

        // A role with members and a built-in role are kept.
        var inUse = await Post(admin, "/Management/DeleteRole", ("key", roleId));
        // DeleteRole takes the role id as key; a role with members is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, inUse.StatusCode);
        Assert.Contains("users are assigned", await inUse.Content.ReadAsStringAsync());
        // The built-in Admin role is refused as well.
        var builtIn = await Post(admin, "/Management/DeleteRole", ("key", RoleId(host, "Admin")));
        Assert.Contains("build-in role", await builtIn.Content.ReadAsStringAsync());

        // An empty selectedUsersIds leaves the role without members, after which the delete
        // succeeds.
        await Ok(admin, "/Management/AssignUsersToRole", ("roleId", roleId), ("selectedUsersIds", ""));
        await Ok(admin, "/Management/DeleteRole", ("key", roleId));
        Assert.DoesNotContain(await Data(admin, "/Management/GetRoles"), r => r.GetProperty("Id").GetString() == roleId);
    }

    [Fact]
    public async Task ReportsAreAssignedToRolesConnectionsAndTypes()
    {
        // A report definition is stored directly under view id v35 so the assignment pages can
        // offer it.
        PublishReport("v35", "Sales35");
        var admin = await host.SignedInClientAsync();
        var profile = await SaveProfileAsync(admin, "Profile35", "webreports");
        Assert.Contains("assignmentGridDx", await admin.GetStringAsync("/Management/Assignments"));
        Assert.Contains("assignmentReportNameDx", await Text(admin, "/Management/ReportAssignment", ("reportName", "Sales35")));
        Assert.Contains(await Data(admin, "/Management/GetReportNames"), r => r.GetProperty("Name").GetString() == "Sales35");
        Assert.Contains(await Data(admin, "/Management/GetConnectionsNames"), c => c.GetProperty("Name").GetString() == "Profile35");
        // Four report types are offered; two of them are used below.
        Assert.Equal(4, (await Data(admin, "/Management/GetReportTypes")).Count);

        var incomplete = await Post(admin, "/Management/ReportAssignmentSubmit", ("Name", "Sales35"), ("Connections", profile.ToString()));
        // Without roles the submit is refused with 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, incomplete.StatusCode);
        Assert.Contains("Role is required", await incomplete.Content.ReadAsStringAsync());
        (string, string)[] assignment = [("Name", "Sales35"), ("Connections", profile.ToString()), ("Roles", RoleId(host, "User")),
            ("Types", "Finished Report"), ("Types", "Detail Grid"), ("Expiration", "7")];
        // Types is posted twice, which works because Post sends each tuple as its own field rather
        // than through a dictionary; the same assignment submitted again is refused with 422.
        await Ok(admin, "/Management/ReportAssignmentSubmit", assignment);
        var duplicate = await Post(admin, "/Management/ReportAssignmentSubmit", assignment);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, duplicate.StatusCode);

        // One report item is stored per type, each carrying the connection profile's name.
        var items = (await Data(admin, "/Management/GetReportItems")).Where(i => i.GetProperty("Name").GetString() == "Sales35").ToList();
        Assert.Equal(["Detail Grid", "Finished Report"], items.Select(i => i.GetProperty("Type").GetString()).Order());
        Assert.All(items, i => Assert.Equal("Profile35", i.GetProperty("ConnectionName").GetString()));
        var summary = (await Data(admin, "/Management/GetReportAssignmentSummaries")).Single(s => s.GetProperty("Name").GetString() == "Sales35");
        // The summary joins the type names with a space, "Detail Grid Finished Report", and shows
        // the expiration of 7 as "7 days".
        Assert.Equal("Detail Grid Finished Report", summary.GetProperty("TypesSummary").GetString());
        Assert.Equal("7 days", summary.GetProperty("PolicySummary").GetString());

        // The item ids are joined with commas into the keys a multi-row delete posts.
        var keys = string.Join(",", items.Select(i => i.GetProperty("Id").GetString()));
        var check = JsonDocument.Parse(await Text(admin, "/Management/CheckReportsAssignments", ("keys", keys))).RootElement;
        // Neither stored data nor schedules depend on the items, so they can be deleted.
        Assert.False(check.GetProperty("hasDataStorage").GetBoolean() || check.GetProperty("hasSchedules").GetBoolean());
        await Ok(admin, "/Management/DeleteReports", ("keys", keys));
        Assert.DoesNotContain(await Data(admin, "/Management/GetReportItems"), i => i.GetProperty("Name").GetString() == "Sales35");
    }

    [Fact]
    public async Task ReportDefinitionsAreDescribedAndDeleted()
    {
        PublishReport("v36", "Sales36");
        var admin = await host.SignedInClientAsync();
        Assert.Contains("reportsManagementGridDx", await admin.GetStringAsync("/Management/ReportDefinitions"));
        Assert.Contains("editRowManagmentDx", await Text(admin, "/Management/ReportsManagement"));

        // Category and description are posted as JSON keyed by the view id.
        await Ok(admin, "/Management/UpdateReportsManagement", ("key", "v36"), ("values", "{\"Category\":\"Finance\",\"Description\":\"Monthly sales\"}"));
        // An update with neither category nor description is ignored.
        await Ok(admin, "/Management/UpdateReportsManagement", ("key", "v36"), ("values", "{\"Category\":\"\"}"));
        // The values of the first update remain after the empty second one.
        var report = (await Data(admin, "/Management/GetReportsManagement")).Single(r => r.GetProperty("ViewId").GetString() == "v36");
        Assert.Equal("Finance", report.GetProperty("Category").GetString());
        Assert.Equal("Monthly sales", report.GetProperty("Description").GetString());

        // No schedule uses the definition, so it can be deleted.
        var check = JsonDocument.Parse(await Text(admin, "/Management/CheckReportManagementScheduler", ("key", "v36"))).RootElement;
        Assert.False(check.GetProperty("hasSchedules").GetBoolean());
        await Ok(admin, "/Management/DelReportsManagement", ("key", "v36"));
        Assert.DoesNotContain(await Data(admin, "/Management/GetReportsManagement"), r => r.GetProperty("ViewId").GetString() == "v36");
    }

    [Fact]
    public async Task UserDefinedFieldsAreAddedChangedAndDeleted()
    {
        var admin = await host.SignedInClientAsync();
        Assert.Contains("definedFieldGridDx", await admin.GetStringAsync("/Management/DefinedFields"));

        // A field without a query identifier is refused with 400.
        var missing = await Post(admin, "/Management/AddDefinedField", ("values", "{\"Name\":\"Branch37\"}"));
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("UDF Query Identifier is required", await missing.Content.ReadAsStringAsync());
        await Ok(admin, "/Management/AddDefinedField", ("values", "{\"Name\":\"Branch37\",\"QueryIdentifier\":\"BRANCH?37\",\"Description\":\"Branch\"}"));
        var field = (await Data(admin, "/Management/GetDefinedFields")).Single(f => f.GetProperty("Name").GetString() == "Branch37");
        // The posted identifier BRANCH?37 is stored as BRANCH37: the question mark is dropped.
        Assert.Equal("BRANCH37", field.GetProperty("QueryIdentifier").GetString());
        var id = field.GetProperty("Id").GetInt32().ToString();

        // UpdateDefinedField keys the field by its numeric id, sent as text.
        await Ok(admin, "/Management/UpdateDefinedField", ("key", id), ("values", "{\"Name\":\"Branch37\",\"QueryIdentifier\":\"BRANCH_CODE37\",\"Description\":\"Branch code\"}"));
        field = (await Data(admin, "/Management/GetDefinedFields")).Single(f => f.GetProperty("Id").GetInt32().ToString() == id);
        Assert.Equal("BRANCH_CODE37", field.GetProperty("QueryIdentifier").GetString());
        Assert.Equal("Branch code", field.GetProperty("Description").GetString());

        await Ok(admin, "/Management/DelDefinedField", ("key", id));
        Assert.DoesNotContain(await Data(admin, "/Management/GetDefinedFields"), f => f.GetProperty("Id").GetInt32().ToString() == id);
    }

    [Fact]
    public async Task ADuplicateDefinedFieldNameIsRefused()
    {
        var admin = await host.SignedInClientAsync();
        await Ok(admin, "/Management/AddDefinedField", ("values", "{\"Name\":\"Twice37\",\"QueryIdentifier\":\"TWICE_A\"}"));

        // The same name with a different identifier is refused, and only one Twice37 remains.
        var again = await Post(admin, "/Management/AddDefinedField", ("values", "{\"Name\":\"Twice37\",\"QueryIdentifier\":\"TWICE_B\"}"));

        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("You can't insert a duplicated UDF Name", await again.Content.ReadAsStringAsync());
        Assert.Single(await Data(admin, "/Management/GetDefinedFields"), f => f.GetProperty("Name").GetString() == "Twice37");
    }

    [Fact]
    public async Task ConnectionProfilesAreSavedTestedOfferedToPublishersAndDeleted()
    {
        var admin = await host.SignedInClientAsync();
        var page = await admin.GetStringAsync("/ConnectionProfiles/Index");
        Assert.Contains("connectionProfilesGridDx", page);
        Assert.Contains("connectionTypeDx", page);

        // A type without a profile name is refused with 400.
        var nameless = await Post(admin, "/ConnectionProfiles/SaveConnectionProfile", ("ConnectionType", "MySQL"));
        Assert.Equal(HttpStatusCode.BadRequest, nameless.StatusCode);
        Assert.Contains("Profile Name and Connection Type are required!", await nameless.Content.ReadAsStringAsync());
        // Local38 uses the database's own password, since SaveProfileAsync falls back to it on
        // null; Wrong38 uses a wrong one, so its connection test fails later.
        var local = await SaveProfileAsync(admin, "Local38", null);
        // Wrong38's id is kept so the same profile can be saved again and deleted by id.
        var wrong = await SaveProfileAsync(admin, "Wrong38", "not-the-password");
        // The page saves again with the id the first Save answered: the same profile, not a second one.
        Assert.Equal(wrong, await SaveProfileAsync(admin, "Wrong38", "not-the-password", wrong));

        // The MySQL profile's details hold a server box and the port "3306" as a JSON string.
        var details = await Text(admin, "/ConnectionProfiles/ConnectionDetails", ("id", local.ToString()));
        Assert.Contains("serverDx", details);
        Assert.Contains("\"3306\"", details);
        // Id 0 with a connection type gives the empty form for that type; SQL Client's form has a
        // trust-server-certificate box.
        Assert.Contains("trustservercertificateDx", await Text(admin, "/ConnectionProfiles/ConnectionDetails", ("id", "0"), ("connectionType", "SQL Client")));
        // The form does not carry the stored password, and a save with the box left empty keeps it.
        Assert.DoesNotContain("not-the-password", await Text(admin, "/ConnectionProfiles/ConnectionDetails", ("id", wrong.ToString())));
        // Saving Local38 with an empty password keeps the stored one, which the successful
        // connection test below relies on.
        Assert.Equal(local, await SaveProfileAsync(admin, "Local38", "", local));

        // A form with one Server box shows the whole server text it saves back (Oracle, Rocket U2,
        // Snowflake); SQL Client shows host and port beside its Instance box; a server text that
        // ends in its separator still shows.
        foreach (var (type, server, shown) in new[] { ("Oracle", "dbhost:1521/ORCL", "dbhost:1521/ORCL"), ("Rocket U2", "db01:31438", "db01:31438"),
            ("Snowflake", "acme.snowflakecomputing.com:443", "acme.snowflakecomputing.com:443"), ("SQL Client", "sql01:1433\\SALES", "sql01:1433"),
            ("MySQL", "dbhost:", "dbhost"), ("MySQL", "dbhost\\", "dbhost") })
        {
            // Each profile is saved with only a name, type and server; the answer body is the new
            // id, used for the details and then for deletion. In C# source "sql01:1433\\SALES"
            // holds a single backslash.
            var id = await Text(admin, "/ConnectionProfiles/SaveConnectionProfile", ("ProfileName", "Server38 " + type + server), ("ConnectionType", type), ("Server", server));
            // The expected text is JSON-serialised before searching, since the details page holds
            // the server value as a JSON string.
            Assert.Contains(JsonSerializer.Serialize(shown), await Text(admin, "/ConnectionProfiles/ConnectionDetails", ("id", id)));
            await Ok(admin, "/ConnectionProfiles/DeleteConnectionProfile", ("key", id));
        }

        // TestConnection goes by profile name: Local38 connects, and Wrong38 is refused with 422
        // and the server's Access denied message.
        await Ok(admin, "/ConnectionProfiles/TestConnection", ("profileName", "Local38"));
        var refused = await Post(admin, "/ConnectionProfiles/TestConnection", ("profileName", "Wrong38"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        Assert.Contains("Access denied", await refused.Content.ReadAsStringAsync());

        // The Publisher role's connection picker of the users page offers the profiles.
        Assert.Contains(await Data(admin, "/Management/GetConnectionProfileInRole"), p => p.GetProperty("ConnectionProfileId").GetInt32() == local);

        // Deleting takes the profile id as key; the list afterwards holds Local38 but not Wrong38.
        await Ok(admin, "/ConnectionProfiles/DeleteConnectionProfile", ("key", wrong.ToString()));
        var profiles = await Data(admin, "/ConnectionProfiles/GetConnectionProfiles");
        Assert.Contains(profiles, p => p.GetProperty("ProfileName").GetString() == "Local38");
        Assert.DoesNotContain(profiles, p => p.GetProperty("ProfileName").GetString() == "Wrong38");
    }

    /// <summary>
    /// Fields are posted as a sequence of pairs, so a name may repeat, as Types does; with no
    /// fields the body is an empty form.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string url, params (string Name, string Value)[] fields) =>
        client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))));

    private static async Task Ok(HttpClient client, string url, params (string Name, string Value)[] fields)
    {
        var response = await Post(client, url, fields);
        // On failure the message carries URL, status and body, so the action's error text shows in
        // the test output.
        Assert.True(response.IsSuccessStatusCode, url + ": " + response.StatusCode + " " + await response.Content.ReadAsStringAsync());
    }

    private static async Task<string> Text(HttpClient client, string url, params (string Name, string Value)[] fields)
    {
        var response = await Post(client, url, fields);
        var text = await response.Content.ReadAsStringAsync();
        // Text works like Ok but returns the body for the caller to search or parse.
        Assert.True(response.IsSuccessStatusCode, url + ": " + response.StatusCode + " " + text);
        return text;
    }

    /// <summary>The rows a grid's data source gets from the action.</summary>
    private static async Task<List<JsonElement>> Data(HttpClient client, string url, params (string Name, string Value)[] fields) =>
        JsonDocument.Parse(await Text(client, url, fields)).RootElement.GetProperty("data").EnumerateArray().ToList();

    /// <summary>
    /// The action form wraps the function form with a dummy bool result, so scope handling lives in
    /// one place.
    /// </summary>
    private static void Use<T>(ProgramHost on, Action<T> action) => Use<T, bool>(on, service => { action(service); return true; });

    private static TResult Use<T, TResult>(ProgramHost on, Func<T, TResult> action)
    {
        // Each call gets a new scope, so scoped services such as the database context live only
        // for that call and results are read within it.
        using var scope = on.Host.Services.CreateScope();
        return action(scope.ServiceProvider.GetRequiredService<T>());
    }

    private static async Task<TResult> UseAsync<T, TResult>(ProgramHost on, Func<T, Task<TResult>> action)
    {
        using var scope = on.Host.Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<T>());
    }

    /// <summary>
    /// The async action form wraps UseAsync&lt;T, TResult&gt; the same way, with a dummy bool
    /// result.
    /// </summary>
    private static Task UseAsync<T>(ProgramHost on, Func<T, Task> action) => UseAsync<T, bool>(on, async service => { await action(service); return true; });

    /// <summary>
    /// Single throws unless exactly one role has the name, so a misspelt role name fails at once.
    /// </summary>
    private static string RoleId(ProgramHost on, string name) =>
        Use<RoleManager<IdentityRole>, string>(on, roles => roles.Roles.Single(r => r.Name == name).Id);

    /// <summary>A tenant of this mail domain, as the Settings page stores a registered one.</summary>
    private void EnsureTenant(string domain = Tenant, string status = "Active") => Use<IRegistrationTenantsService>(host, tenants =>
    {
        // The check by email domain makes repeated calls harmless: only the first call for a
        // domain stores it, with the given status and a CompanyId taken from the domain's string
        // hash in this process.
        if (!tenants.GetTenantsRegistration().Any(t => t.EmailDomain == domain))
            tenants.UpdateTenantRegistration(new TenantViewModel { CompanyId = Math.Abs(domain.GetHashCode()), LicenseKey = "key-" + domain, EmailDomain = domain, UniqueID = domain }, "test", status);
    });

    /// <summary>A report definition as publishing stores one.</summary>
    private void PublishReport(string viewId, string name) => Use<WebReportsDatabaseContext>(host, db =>
    {
        // The stored definition is a single byte; ViewId is the key the management actions take
        // and Name is what their lists show.
        db.Reports.Add(new Report { ViewId = viewId, Name = name, Definition = [1] });
        db.SaveChanges();
    });

    /// <summary>A MySQL profile on the test database (its own password unless another is given); returns its id.</summary>
    private async Task<int> SaveProfileAsync(HttpClient admin, string name, string password, int id = 0)
    {
        // Server, port, database and user come from the host's DefaultConnection string, so the
        // profile connects to the test database itself.
        var database = new MySqlConnectionStringBuilder(Use<IConfiguration, string>(host, c => c.GetConnectionString("DefaultConnection")));
        // A null password falls back to the database's own, while an empty one is sent as it is;
        // id 0 asks for a new profile.
        var saved = await Post(admin, "/ConnectionProfiles/SaveConnectionProfile", ("ConnectionProfileId", id.ToString()), ("ProfileName", name), ("ConnectionType", "MySQL"),
            ("Server", database.Server + ":" + database.Port), ("Database", database.Database), ("UserName", database.UserID), ("Password", password ?? database.Password));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // The action answers with the profile id as plain text.
        return int.Parse(await saved.Content.ReadAsStringAsync());
    }

    /// <summary>Signs the admin in with password and authenticator code (Home/LoginMFA), as a person with the app would.</summary>
    private static async Task<ProgramHost.TestClient> SignedInWithCodeAsync(ProgramHost on)
    {
        // The admin's key is reset, two-factor enabled and the new key read back, so the test can
        // compute a valid code.
        var key = await UseAsync<UserManager<IdentityUser>, string>(on, async users =>
        {
            var admin = await users.FindByNameAsync(ProgramHost.AdminName);
            await users.ResetAuthenticatorKeyAsync(admin);
            await users.SetTwoFactorEnabledAsync(admin, true);
            return await users.GetAuthenticatorKeyAsync(admin);
        });
        var client = on.Client();
        var response = await on.SignInAsync(client, ProgramHost.AdminName, ProgramHost.AdminPassword);
        // With two-factor on, the password sign-in redirects to LoginMFA instead of signing in.
        Assert.StartsWith("/Home/LoginMFA", response.Headers.Location?.OriginalString);
        // The code post carries an antiforgery token fetched with no user name, since the admin is
        // not signed in yet; the redirect to /Reports then shows the sign-in completed.
        response = await client.PostAsync("/Home/LoginMFA", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["UserName"] = ProgramHost.AdminName,
            ["Code"] = ProgramHost.AuthenticatorCode(key, DateTimeOffset.UtcNow),
            ["__RequestVerificationToken"] = await on.AntiforgeryTokenAsync(client, null)
        }));
        Assert.Equal("/Reports", response.Headers.Location?.OriginalString);
        // ASP.NET Core antiforgery tokens are bound to the signed-in identity, so a token for the
        // admin is fetched now and sent as a header with every later request of this client.
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await on.AntiforgeryTokenAsync(client, ProgramHost.AdminName));
        return client;
    }
}
