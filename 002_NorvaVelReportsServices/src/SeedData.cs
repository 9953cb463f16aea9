/*
 * Seeds ASP.NET Identity roles and a default administrator, and maps Okta group membership onto
 * those roles. RoleMappings pairs role names with Okta group names from the decrypted Okta
 * options, and AllRoles extends that map with every role already in the Identity store, each
 * mapped to its own name. IsValidUser, GetRolesFromOkta and SyncUsersFromOkta count a group only
 * when it is both assigned to the configured Okta application and named by a value in AllRoles,
 * then translate it back to the role key. Okta calls go through one lazily created client and are
 * waited on synchronously.
 */
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Okta.Sdk;
using Okta.Sdk.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NorvaVel.Reports.Services
{
    public class SeedData : ISeedData
    {
        private readonly UserManager<IdentityUser> userManager;
        private readonly RoleManager<IdentityRole> roleManager;
        private readonly IOptions<OktaOptions> oktaOptions;
        private readonly IOptions<AuthenticationOptions> authOptions;
        private readonly IEncryptionService encryptionService;
        private readonly IWindowsAuthenticationService windowsAuthenticationService;
        private readonly IConfigurationService configurationService;
        private readonly IManagementService managementService;
        private readonly IConfiguration configuration;
        /// <summary>
        /// Filled on first read of RoleMappings and then also extended by AllRoles, so roles found
        /// in the Identity store stay in it for the life of this instance.
        /// </summary>
        private Dictionary<string, string> roleMappings;
        private OktaClient _client;
        public SeedData(
            UserManager<IdentityUser> userManager,
            RoleManager<IdentityRole> roleManager,
            IOptions<AuthenticationOptions> authOptions,
            IEncryptionService encryptionService,
            IDecryptOktaOptionsService decryptOktaOptionsService,
            IWindowsAuthenticationService windowsAuthenticationService,
            IConfigurationService configurationService,
            IManagementService managementService,
            IConfiguration configuration)
        {
            this.userManager = userManager;
            this.roleManager = roleManager;
            this.authOptions = authOptions;
            oktaOptions = decryptOktaOptionsService.Decrypt();
            this.encryptionService = encryptionService;
            this.windowsAuthenticationService = windowsAuthenticationService;
            this.configurationService = configurationService;
            this.managementService = managementService;
            this.configuration = configuration;

        }

        private Dictionary<string, string> AllRoles
        {
            get
            {
                var allRoles = new Dictionary<string, string>();
                // This is the cached RoleMappings dictionary itself, not a copy, so the additions
                // below change the cache as well.
                allRoles = RoleMappings;
                // Now Check for additional Roles
                var additional = roleManager.Roles.AsQueryable().Select(r => r.Name).ToList();
                if (additional.Any())
                {
                    foreach (string add in additional)
                    {
                        // A role already present as a key keeps its Okta group name; any other
                        // Identity role maps to its own name, so an Okta group named exactly like
                        // that role counts as valid.
                        if (!allRoles.ContainsKey(add))
                        {
                            allRoles.Add(add, add);
                        }
                    }
                }
                return allRoles;
            }
        }
        private Dictionary<string, string> RoleMappings
        {
            get
            {
                if (roleMappings != null)
                {
                    return roleMappings;
                }
                else
                {
                    // Keys are the Identity role names and values the Okta group names from
                    // configuration; a null value is skipped by the null checks in the group
                    // matching below.
                    roleMappings = new Dictionary<string, string>()
                    {
                        {"Admin",oktaOptions.Value.Admin},
                        {"RoleAdmin",oktaOptions.Value.RoleAdmin},
                        {"User",oktaOptions.Value.User},
                        {"Publisher",oktaOptions.Value.Publisher},
                        {"Queue",oktaOptions.Value.Queue},
                        {"Scheduler",oktaOptions.Value.Scheduler},

                        {"API",oktaOptions.Value.API}


                    };
                    return roleMappings;
                }
            }
        }
        private OktaClient Client
        {
            get
            {
                if (_client is not null)
                {
                    return _client;
                }
                // The client is built from the decrypted options read once in the constructor, so
                // a later change to those options does not reach an already created client.
                OktaClientConfiguration config = new OktaClientConfiguration
                {
                    ClientId = oktaOptions.Value.ClientId,
                    OktaDomain = oktaOptions.Value.OktaDomain,
                    Token = oktaOptions.Value.APIToken,

                };
                _client = new OktaClient(config);
                return _client;
            }
        }

        /// <summary>
        /// Each role is created only when missing, so the method can run on every start without
        /// duplicating roles; creating them first also makes sure Admin exists before the default
        /// administrator is added to it.
        /// </summary>
        public async Task<Result> InitAsync()
        {
            if (userManager != null && roleManager != null)
            {
                if (!await roleManager.RoleExistsAsync("Admin"))
                {
                    var role = new IdentityRole() { Name = "Admin" };
                    await roleManager.CreateAsync(role);
                }
                if (!await roleManager.RoleExistsAsync("User"))
                {
                    var role = new IdentityRole() { Name = "User" };
                    await roleManager.CreateAsync(role);
                }
                if (!await roleManager.RoleExistsAsync("Beltalor Analysis"))
                {
                    var role = new IdentityRole() { Name = "Beltalor Analysis" };
                    await roleManager.CreateAsync(role);
                }
                if (!await roleManager.RoleExistsAsync("RoleAdmin"))
                {
                    var role = new IdentityRole() { Name = "RoleAdmin" };
                    await roleManager.CreateAsync(role);
                }
                if (!await roleManager.RoleExistsAsync("Publisher"))
                {
                    var role = new IdentityRole() { Name = "Publisher" };
                    await roleManager.CreateAsync(role);
                }
                if (!await roleManager.RoleExistsAsync("Scheduler"))
                {
                    var role = new IdentityRole() { Name = "Scheduler" };
                    await roleManager.CreateAsync(role);
                }
                if (!await roleManager.RoleExistsAsync("Queue"))
                {
                    var role = new IdentityRole() { Name = "Queue" };
                    await roleManager.CreateAsync(role);
                }
                if (!await roleManager.RoleExistsAsync("API"))
                {
                    var role = new IdentityRole() { Name = "API" };
                    await roleManager.CreateAsync(role);
                }

            }
            // Seeding the administrator defaults to on and is turned off only when the
            // SeedAdministrator key is present and reads as false.
            bool seedAdmin = true;
            if (configuration.GetSection("SeedAdministrator").Value != null)
            {
                seedAdmin = configuration.GetValue<bool>("SeedAdministrator");

            }
            // For the default authentication mode the administrator is looked up by email, so an
            // existing account is never recreated or given a new password; the password comes from
            // the SeedAdministratorPassword setting.
            if (authOptions.Value.IsDefault)
            {
                IdentityUser defaultUser = new IdentityUser
                {
                    UserName = "Administrator",
                    Email = "support@reporting-portal.example",
                    EmailConfirmed = true
                };
                if (seedAdmin)
                {
                    if (await userManager.FindByEmailAsync(defaultUser.Email) == null)
                    {
                        await userManager.CreateAsync(defaultUser, configuration.GetValue<string>("SeedAdministratorPassword"));
                        await userManager.AddToRoleAsync(defaultUser, "Admin");

                    }
                }


            }
            // The two mode flags are checked independently, so when both are set both kinds of
            // administrator seeding run.
            if (authOptions.Value.IsLDAP)
            {
                if (seedAdmin)
                {
                    windowsAuthenticationService.SeedAdmin();
                }

            }

            return Result.Success("Seeding completed...");
        }
        /// <summary>
        /// Returns true as soon as one of the user's groups is both assigned to the configured
        /// application and named in AllRoles; a missing user, a user with no groups or a missing
        /// application gives false.
        /// </summary>
        public bool IsValidUser(string userEmail)
        {
            var user = OktaAsyncHelpers.FirstOrDefaultAsyncCompat(Client.Users.ListUsers(userEmail, null, 10)).GetAwaiter().GetResult();
            if (user is null)
            {
                return false;
            }

            List<IGroup> groups = OktaAsyncHelpers.ToListAsyncCompat(user.Groups).GetAwaiter().GetResult();

            if (!groups.Any())
            {
                return false;
            }
            var app = OktaAsyncHelpers.FirstOrDefaultAsyncCompat(Client.Applications.ListApplications(oktaOptions.Value.OktaApp, null, -1)).GetAwaiter().GetResult();
            if (app is null)
            {
                return false;
            }

            bool isValidUser = false;
            foreach (IGroup group in groups)
            {
                // The group assignment is looked up with the group name as a search filter, and
                // the result whose Id is the group's id is taken.
                var assigned = OktaAsyncHelpers.ToListAsyncCompat(app.ListGroupAssignments(group.Profile.Name, null, -1)).GetAwaiter().GetResult().FirstOrDefault(o => o.Id == group.Id);
                // AllRoles is rebuilt on every read, querying the Identity roles each time, so
                // this check reads the role store once per group.
                var isValid = AllRoles.Values.Any(v => v != null && v.Equals(group.Profile.Name));

                if (assigned != null && isValid)
                {
                    isValidUser = true;
                    break;
                }
            }
            return isValidUser;
        }
        /// <summary>
        /// Runs the same checks as IsValidUser but collects every matching role key instead of
        /// stopping at the first; a missing user, no groups or a missing application give null,
        /// while a user whose groups match nothing gives an empty list.
        /// </summary>
        public IEnumerable<string> GetRolesFromOkta(string userEmail)
        {
            var user = OktaAsyncHelpers.FirstOrDefaultAsyncCompat(Client.Users.ListUsers(userEmail, null, 10)).GetAwaiter().GetResult();
            if (user is null)
            {
                return null;
            }
            List<IGroup> groups = OktaAsyncHelpers.ToListAsyncCompat(user.Groups).GetAwaiter().GetResult();

            if (!groups.Any())
            {
                return null;
            }
            var app = OktaAsyncHelpers.FirstOrDefaultAsyncCompat(Client.Applications.ListApplications(oktaOptions.Value.OktaApp, null, -1)).GetAwaiter().GetResult();
            if (app is null)
            {
                return null;
            }
            List<string> reportRoles = new List<string>();
            foreach (IGroup group in groups)
            {
                var assigned = OktaAsyncHelpers.ToListAsyncCompat(app.ListGroupAssignments(group.Profile.Name, null, -1)).GetAwaiter().GetResult().FirstOrDefault(o => o.Id == group.Id);
                var isValid = AllRoles.Values.Any(v => v != null && v.Equals(group.Profile.Name));

                if (assigned != null && isValid)
                {
                    // The group name is turned back into a role key by the first AllRoles entry
                    // whose value equals it; with Admin mapped to group ReportAdmins, a member of
                    // ReportAdmins gets Admin. If two keys share one group name, only one of them
                    // is returned.
                    reportRoles.Add(AllRoles.FirstOrDefault(v => v.Value == group.Profile.Name).Key);
                }
            }
            return reportRoles;
        }

        /// <summary>
        /// Brings the Identity users in line with Okta: new Okta users with mapped roles are
        /// created, existing active users get their roles made equal to their mapped groups, and
        /// local accounts left unmatched are deleted. It throws ArgumentException when the
        /// application is not found or has no group assignments, before any user is changed.
        /// </summary>
        public void SyncUsersFromOkta()
        {
            var app = OktaAsyncHelpers.FirstOrDefaultAsyncCompat(Client.Applications.ListApplications(oktaOptions.Value.OktaApp, null, -1)).GetAwaiter().GetResult();
            if (app is null)
            {
                throw new ArgumentException("Okta App is not defined");
            }
            // All group assignments are read once here and reused for every user below, instead of
            // one query per group as in GetRolesFromOkta.
            var assignments = OktaAsyncHelpers.ToListAsyncCompat(app.ListGroupAssignments(null, null, -1)).GetAwaiter().GetResult();
            if (!assignments.Any())
            {
                throw new ArgumentException("Okta App is missing Groups definitions");
            }

            List<string> userEmails = userManager.Users.Select(u => u.Email).ToList();
            // Starts as every local email; an account is struck from it only when it is an active
            // Okta user with at least one mapped role, and whatever remains is deleted at the end.
            List<string> usersToRemove = new List<string>(userEmails);
            var allOktaUsers = OktaAsyncHelpers.ToListAsyncCompat(Client.Users.ListUsers(null, null, 10)).GetAwaiter().GetResult();
            foreach (var user in allOktaUsers)
            {
                if (!userEmails.Contains(user.Profile.Email))
                {
                    // New User
                    // Check if it is valid
                    var appUsers = OktaAsyncHelpers.ToListAsyncCompat(app.ListApplicationUsers(user.Profile.Email, null, null, 1)).GetAwaiter().GetResult();
                    if (appUsers.Any())
                    {
                        // Get the Groups...that this user belongs to that are mapped to roles.
                        var groups = OktaAsyncHelpers.ToListAsyncCompat(user.Groups).GetAwaiter().GetResult();
                        if (groups.Any())
                        {
                            List<string> rolesToApply = new List<string>();
                            foreach (var group in groups)
                            {
                                var assigned = assignments.FirstOrDefault(o => o.Id == group.Id);
                                var isValid = AllRoles.Values.Any(v => v != null && v.Equals(group.Profile.Name));

                                if (assigned != null && isValid)
                                {
                                    rolesToApply.Add(AllRoles.FirstOrDefault(v => v.Value == group.Profile.Name).Key);
                                }
                            }
                            // A new user with no mapped role is not created at all; the Okta email
                            // serves as both user name and email, and roles are added only when
                            // creation succeeds.
                            if (rolesToApply.Any())
                            {
                                // Create user
                                var newUser = new IdentityUser
                                {
                                    UserName = user.Profile.Email,
                                    Email = user.Profile.Email,
                                    EmailConfirmed = true
                                };
                                var createResult = userManager.CreateAsync(newUser).GetAwaiter().GetResult();
                                if (createResult.Succeeded)
                                {
                                    userManager.AddToRolesAsync(newUser, rolesToApply).GetAwaiter().GetResult();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A suspended Okta user keeps its roles untouched here and, since it stays in
                    // usersToRemove, its local account is deleted at the end.
                    if ((string)user.Status != "SUSPENDED")
                    {

                        var groups = OktaAsyncHelpers.ToListAsyncCompat(user.Groups).GetAwaiter().GetResult();
                        List<string> userRoles = new List<string>();
                        foreach (var group in groups)
                        {
                            var assigned = assignments.FirstOrDefault(o => o.Id == group.Id);
                            var isValid = AllRoles.Values.Any(v => v != null && v.Equals(group.Profile.Name));

                            if (assigned != null && isValid)
                            {
                                userRoles.Add(AllRoles.FirstOrDefault(v => v.Value == group.Profile.Name).Key);
                            }
                        }
                        // An active user whose groups map to no role is also left in usersToRemove
                        // and so gets deleted.
                        if (userRoles.Any())
                        {
                            var identityUser = userManager.FindByEmailAsync(user.Profile.Email).GetAwaiter().GetResult();
                            var currentRoles = userManager.GetRolesAsync(identityUser).GetAwaiter().GetResult();

                            // Roles are diffed rather than replaced: with current roles Admin and
                            // User and mapped roles User and Publisher, Admin is removed,
                            // Publisher added and User left as is.
                            var rolesToRemove = currentRoles.Except(userRoles).ToList();
                            if (rolesToRemove.Any())
                            {
                                userManager.RemoveFromRolesAsync(identityUser, rolesToRemove).GetAwaiter().GetResult();
                            }
                            var rolesToAdd = userRoles.Except(currentRoles).ToList();
                            if (rolesToAdd.Any())
                            {
                                userManager.AddToRolesAsync(identityUser, rolesToAdd).GetAwaiter().GetResult();
                            }
                            usersToRemove.Remove(user.Profile.Email);
                        }
                    }



                }

            }
            // Lastly...Remove any user that still exists in the list userEmails that were not found in Okta.
            if (usersToRemove.Contains("support@reporting-portal.example"))
            {
                // The seeded default administrator is kept even though it has no Okta counterpart.
                usersToRemove.Remove("support@reporting-portal.example");
            }
            if (usersToRemove.Any())
            {
                foreach (string email in usersToRemove)
                {
                    // An email that no longer resolves to a user is skipped; deletion goes through
                    // the management service by user id.
                    var userToRemove = userManager.FindByEmailAsync(email).GetAwaiter().GetResult();
                    if (userToRemove is not null)
                    {
                        managementService.DeleteUserAsync(userToRemove.Id).GetAwaiter().GetResult();
                    }

                }
            }

        }
    }
}
