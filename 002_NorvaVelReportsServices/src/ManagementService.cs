/*
 * Manages ASP.NET Core Identity users and roles for the reports application and keeps the
 * application's own per-user data in step with them. Membership and accounts go through
 * UserManager and RoleManager. Counts, defined fields, connection profiles, schedules and storage
 * rows are read or removed through WebReportsDatabaseContext or the injected services. Every
 * mutating method catches all exceptions, logs them and returns Result.Failure with the message,
 * so guard checks throw to leave early. Role lists arriving in UserViewModel.Role are read as role
 * IDs and resolved with FindByIdAsync, and the "Publisher" role found there decides which ID is
 * used for connection profile assignment.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Extensions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Implements three management interfaces over one set of injected collaborators, so user, role
    /// and per-user data operations share the same Identity managers and database context.
    /// </summary>
    public class ManagementService : IManagementService, IUserManagement, IRoleManagement
    {
        private readonly UserManager<IdentityUser> userManager;
        private readonly RoleManager<IdentityRole> roleManager;
        /// <summary>
        /// Used for tables that the Identity managers do not expose: user-role counts, view
        /// assignments, defined fields, connection profiles, data storage, schedules and private
        /// connections.
        /// </summary>
        private readonly WebReportsDatabaseContext dbContext;
        private readonly ILogger<ManagementService> logger;
        private readonly IDefinedFieldService definedFields;
        private readonly IAvailableReports availableReports;
        /// <summary>
        /// Owns the links between users and connection profiles. It is called after role
        /// assignment, because assignment needs the Publisher role ID found while roles are
        /// applied.
        /// </summary>
        private readonly IConnectionProfileRoleService connectionProfileRoleService;

        public ManagementService(UserManager<IdentityUser> userManager, RoleManager<IdentityRole> roleManager,
            WebReportsDatabaseContext dbContext, IDefinedFieldService definedFields, ILogger<ManagementService> logger,
            IAvailableReports availableReports, IConnectionProfileRoleService connectionProfileRoleService)
        {
            this.userManager = userManager;
            this.roleManager = roleManager;
            this.dbContext = dbContext;
            this.logger = logger;
            this.definedFields = definedFields;
            this.availableReports = availableReports;
            this.connectionProfileRoleService = connectionProfileRoleService;
        }

        /// <summary>
        /// Makes the role's membership match the selection exactly: selected users are added if
        /// missing and every other user is removed if present. A null or empty selection therefore
        /// empties the role. An unknown role, or one without a name, leaves everything unchanged.
        /// </summary>
        public async Task AssignUsersToRole(string roleId, string[]? selectedUsersIds)
        {
            // Drops blank entries and duplicates before the membership checks. For example, ["u1",
            // "u1", " ", null] becomes ["u1"], and a null array becomes an empty one.
            selectedUsersIds = selectedUsersIds?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToArray() ?? Array.Empty<string>();

            // Loads every user, because users absent from the selection must also be visited to
            // remove them from the role.
            var users = userManager.Users.ToList();
            var role = await roleManager.FindByIdAsync(roleId);
            if (role is not null && !string.IsNullOrEmpty(role.Name))
            {
                foreach (var user in users)
                {
                    // Membership is checked first so that Add or Remove is only called when the
                    // state actually changes.
                    var isInRole = await userManager.IsInRoleAsync(user, role.Name);
                    if (selectedUsersIds.Contains(user.Id))
                    {
                        if (!isInRole)
                            await userManager.AddToRoleAsync(user, role.Name);
                    }
                    else
                    {
                        if (isInRole)
                            await userManager.RemoveFromRoleAsync(user, role.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Returns every user, not only members, with IsInRole marking membership, so a caller can
        /// show a full checklist. If the role is not found or has no name, the list is empty.
        /// </summary>
        public async Task<IEnumerable<UserViewModelForRoles>> GetUsersInRole(string roleId)
        {
            var users = userManager.Users.ToList();
            var result = new List<UserViewModelForRoles>();

            var role = await roleManager.FindByIdAsync(roleId);
            if (role is not null && !string.IsNullOrEmpty(role.Name))
            {
                foreach (var user in users)
                {
                    // Role names are fetched one user at a time. They fill both the IsInRole flag
                    // and the full Role array of each row.
                    var roles = await userManager.GetRolesAsync(user);
                    var isInRole = roles.Any() && roles.Contains(role.Name);
                    result.Add(new UserViewModelForRoles()
                    {
                        IsInRole = isInRole,
                        CurrentId = user.Id,
                        Email = user.Email,
                        Name = user.UserName,
                        Role = roles.ToArray(),
                        IsActive = user.EmailConfirmed
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one row per role with two counts, each taken by a single grouped query instead of
        /// a query per role. A role missing from either lookup gets 0.
        /// </summary>
        public async Task<IEnumerable<RoleViewModel>> GetRolesAsync()
        {
            var roles = await roleManager.Roles.AsNoTracking().ToListAsync();
            // Counts user-role rows per RoleId in the database. The result is a dictionary keyed
            // by role ID.
            var userCountsByRole = await dbContext.UserRoles
                .AsNoTracking()
                .GroupBy(userRole => userRole.RoleId)
                .Select(group => new { RoleId = group.Key, UserCount = group.Count() })
                .ToDictionaryAsync(item => item.RoleId, item => item.UserCount);
            // Keeps only rows where both RoleId and ViewId are non-empty, then takes distinct
            // pairs, so a view linked to a role twice counts once.
            var assignmentCountsByRole = await dbContext.AspNetViewRoles
                .AsNoTracking()
                .Where(assignment => assignment.RoleId != null && assignment.RoleId != string.Empty
                    && assignment.ViewId != null && assignment.ViewId != string.Empty)
                .Select(assignment => new { assignment.RoleId, assignment.ViewId })
                .Distinct()
                .ToListAsync();

            // Groups the distinct pairs in memory. For example, pairs (R,V1), (R,V2) and (S,V1)
            // give R → 2 and S → 1.
            var assignmentCountLookup = assignmentCountsByRole
                .GroupBy(assignment => assignment.RoleId)
                .ToDictionary(group => group.Key, group => group.Count());

            return roles.Select(role => new RoleViewModel
            {
                Id = role.Id,
                Value = role.Name,
                Name = role.Name,
                UserCount = userCountsByRole.TryGetValue(role.Id, out var userCount) ? userCount : 0,
                AssignmentCount = assignmentCountLookup.TryGetValue(role.Id, out var assignmentCount) ? assignmentCount : 0
            }).ToList();
        }

        /// <summary>
        /// Only a thrown exception yields Failure. An empty name is skipped and still reports
        /// success, and the IdentityResult of CreateAsync is not inspected.
        /// </summary>
        public async Task<Result> CreateRoleAsync(string role)
        {
            try
            {
                if (!string.IsNullOrEmpty(role))
                {
                    await roleManager.CreateAsync(new IdentityRole() { Name = role });
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error: |{nameof(ManagementService)}| : {ex.Message}");
                return Result.Failure(ex.Message);
            }
            return Result.Success("Role created successfully");
        }

        /// <summary>
        /// Deletes a role found by ID after three guards, checked in order: built-in role, role
        /// still has users, role still has active reports. Each guard throws, and the catch turns
        /// its message into Result.Failure. A blank or unknown ID does nothing and still reports
        /// success.
        /// </summary>
        public async Task<Result> DeleteRoleAsync(string roleId)
        {
            try
            {
                if (!string.IsNullOrEmpty(roleId))
                {
                    var role = await roleManager.FindByIdAsync(roleId);
                    if (role is not null)
                    {
                        // Built-in role names come from WebReportsKeys.Roles.Default. This check
                        // runs before the user and report checks, so a built-in role always gets
                        // this message.
                        if (WebReportsKeys.Roles.Default.Contains(role.Name))
                            throw new Exception("You can't delete build-in role");

                        if ((await userManager.GetUsersInRoleAsync(role.Name)).Any())
                            throw new Exception("You can't delete this role, because users are assigned to it.");

                        if (availableReports.IsRoleAssignedToReports(role.Id))
                            throw new Exception("You can't delete this role, because it has assigned active reports.");

                        await roleManager.DeleteAsync(role);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error: |{nameof(ManagementService)}| : {ex.Message}");
                return Result.Failure(ex.Message);
            }
            return Result.Success("Role deleted successfully");
        }

        /// <summary>
        /// Same guards and outcomes as DeleteRoleAsync, but the role is looked up by name instead
        /// of by ID.
        /// </summary>
        public async Task<Result> DeleteRoleByNameAsync(string roleName)
        {
            try
            {
                if(!string.IsNullOrEmpty(roleName))
                {
                    var role = await roleManager.FindByNameAsync(roleName);
                    if (role is not null)
                    {
                        if (WebReportsKeys.Roles.Default.Contains(role.Name))
                            throw new Exception("You can't delete build-in role");

                        if ((await userManager.GetUsersInRoleAsync(role.Name)).Any())
                            throw new Exception("You can't delete this role, because users are assigned to it.");

                        if (availableReports.IsRoleAssignedToReports(role.Id))
                            throw new Exception("You can't delete this role, because it has assigned active reports.");

                        await roleManager.DeleteAsync(role);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error: |{nameof(ManagementService)}| : {ex.Message}");
                return Result.Failure(ex.Message);
            }
            return Result.Success("Role deleted successfully");

        }

        /// <summary>
        /// Builds the user list with role names, defined fields and connection profile IDs. The
        /// ConnectionProfilesRoles and UserDefinedFields tables are each loaded once and filtered
        /// in memory per user, to avoid a query per table per user.
        /// </summary>
        public async Task<IEnumerable<UserViewModel>> GetUsersAsync()
        {
            var users = userManager.Users.ToList();
            var result = new List<UserViewModel>();
            var connectionProfilesRoles = dbContext.ConnectionProfilesRoles.ToList();
            var userDefinedFields = dbContext.UserDefinedFields.ToList();
            foreach (var user in users)
            {
                var roles = await userManager.GetRolesAsync(user);
                // Takes only the rows of this user whose DefinedField navigation is loaded and not
                // null. These supply the display names and the selected field IDs.
                var useDefinedField = userDefinedFields
                    .Where(u => u.UserId == user.Id && u.DefinedField != null)
                    .Select(s => s.DefinedField)
                    .ToList();
                // Values per field come from the defined field service rather than from the table
                // rows above. They fill NewDefineFieldsIds as IdExp/Value items.
                var allDefinedFields = definedFields.GetUserDefinedField(user.Id).ToList();
                var connectionProfile = connectionProfilesRoles.Where(r => r.UserId == user.Id)
                    .Select(r => r.ConnectionProfileId)
                    .ToList();
                // Role holds role names here, as returned by GetRolesAsync. GetUserAsync instead
                // returns role IDs.
                result.Add(new UserViewModel()
                {
                    CurrentId = user.Id,
                    Email = user.Email,
                    Name = user.UserName,
                    Role = roles.ToArray(),
                    IsActive = user.EmailConfirmed,
                    DefineFields = useDefinedField.Any() ? useDefinedField.Select(f=>f.Name).Aggregate((i,j)=>$"{i},{j}") : null,
                    SelectedDefineFieldsIds = useDefinedField.Any() ? useDefinedField.Select(f=>f.Id).ToArray() : null,
                    NewDefineFieldsIds = allDefinedFields.Any() ? allDefinedFields.Select(f => new Item { IdExp = f.DefinedFieldId, Value = f.Value }).ToList() : null,
                    SelectedConnectionProfiles = connectionProfile.ToArray()
                });
            }

            return result;
        }

        /// <summary>
        /// Creates a confirmed account with the given password, then applies roles, defined fields
        /// and connection profiles in that order. The new ID is written back to user.CurrentId for
        /// the caller.
        /// </summary>
        public async Task<Result> CreateUserAsync(UserViewModel user)
        {
            try
            {
                if (user is not null)
                {
                    var newUser = new IdentityUser
                    {
                        UserName = user.Name,
                        Email = user.Email,
                        EmailConfirmed = true
                    };

                    // Identity validation, such as a duplicate name or a weak password, is
                    // surfaced by throwing the first error description. The catch turns it into
                    // Result.Failure.
                    var userCreateResult = await userManager.CreateAsync(newUser, user.Password);
                    if (!userCreateResult.Succeeded)
                        throw new Exception(userCreateResult.Errors.FirstOrDefault().Description);
                    user.CurrentId = newUser.Id;

                    // Entries are role IDs. Blank and unknown IDs are skipped. When the Publisher
                    // role appears, its ID is kept in PublisherRoleId for the connection profile
                    // step below.
                    foreach (var role in user.Role)
                    {
                        if (!string.IsNullOrEmpty(role))
                        {
                            var identityRole = await roleManager.FindByIdAsync(role);
                            if (identityRole is null)
                                continue;
                            if (identityRole.Name == "Publisher")
                            {
                                user.PublisherRoleId = identityRole.Id;
                            }
                            await userManager.AddToRoleAsync(newUser, identityRole.Name);
                        }
                    }

                    if (user.NewDefineFieldsIds is not null && user.NewDefineFieldsIds.Any())
                    {
                        // Clears any existing rows first, so the submitted items replace rather
                        // than add to the user's defined fields.
                        definedFields.DeleteUserDefinedFieldsFrom(newUser.Id);
                        foreach (var defined in user.NewDefineFieldsIds)
                        {
                            definedFields.AddUserDefinedFieldsToUser(newUser.Id, defined.IdExp, defined.Value);
                        }
                    }

                    if (user.SelectedConnectionProfiles is not null && user.SelectedConnectionProfiles.Any())
                    {
                        // Runs whenever profiles are selected, passing PublisherRoleId as it
                        // stands after the role loop.
                        connectionProfileRoleService.AssignConnectionProfileToRole(user.PublisherRoleId, newUser.Id, user.SelectedConnectionProfiles);
                    }
                }
            }
            catch (Exception exc)
            {
                logger.LogError(exc, $"Error: |{nameof(ManagementService)}| : {exc.Message}");
                return Result.Failure(exc.Message);
            }
            return Result.Success("User created successfully");
        }

        /// <summary>
        /// Applies the edited view model to an existing user. It updates the email, optionally
        /// replaces roles, rebuilds defined fields and then either assigns or removes connection
        /// profiles. The user name is not changed here.
        /// </summary>
        public async Task<Result> UpdateUserAsync(UserViewModel user)
        {
            try
            {
                if (user is not null)
                {
                    // The user is looked up by the CurrentId that the caller supplies on the
                    // model.
                    var currentUser = await userManager.FindByIdAsync(user.CurrentId);
                    currentUser.Email = user.Email;

                    var userUpdateResult = await userManager.UpdateAsync(currentUser);
                    if (!userUpdateResult.Succeeded)
                        throw new Exception(userUpdateResult.Errors.FirstOrDefault().Description);

                    // A null Role leaves memberships untouched. A non-null array, even an empty
                    // one, removes all current roles before adding the listed ones back.
                    if (user.Role != null)
                    {
                        var roles = await userManager.GetRolesAsync(currentUser);
                        await userManager.RemoveFromRolesAsync(currentUser, roles);
                        foreach (var role in user.Role)
                        {
                            if (!string.IsNullOrEmpty(role))
                            {
                                var identityRole = await roleManager.FindByIdAsync(role);
                                if (identityRole is null)
                                    continue;
                                if (identityRole.Name == "Publisher")
                                {
                                    user.PublisherRoleId = identityRole.Id;
                                }
                                await userManager.AddToRoleAsync(currentUser, identityRole.Name);
                            }
                        }
                    }

                    // Merges SelectedDefineFieldsIds into NewDefineFieldsIds. After this,
                    // NewDefineFieldsIds is empty only if both inputs were empty.
                    NormalizeSelectedDefinedFields(user);

                    // Reached with empty lists only when nothing is selected and no values were
                    // sent. In that case every defined field of the user is removed.
                    if (user.NewDefineFieldsIds is null || !user.NewDefineFieldsIds.Any())
                    {
                        if (user.SelectedDefineFieldsIds is null || !user.SelectedDefineFieldsIds.Any())
                        {
                            definedFields.DeleteUserDefinedFieldsFrom(currentUser.Id);
                        }
                    }

                    if (user.NewDefineFieldsIds is not null && user.NewDefineFieldsIds.Any())
                    {
                        // Replace semantics: old rows are removed and each item is re-added. For
                        // example, selected [3,5] with items [{3,"x"}] ends with rows 3→"x" and
                        // 5→"".
                        definedFields.DeleteUserDefinedFieldsFrom(currentUser.Id);
                        foreach (var defined in user.NewDefineFieldsIds)
                        {
                            definedFields.AddUserDefinedFieldsToUser(currentUser.Id, defined.IdExp, defined.Value);
                        }
                    }

                    // Profiles are kept only when a Publisher role ID is known and profiles are
                    // selected. Every other case strips all connection profiles from the user.
                    if (!string.IsNullOrEmpty(user.PublisherRoleId) && user.SelectedConnectionProfiles is not null && user.SelectedConnectionProfiles.Any())
                    {
                        connectionProfileRoleService.AssignConnectionProfileToRole(user.PublisherRoleId, currentUser.Id,
                            user.SelectedConnectionProfiles);
                    }
                    else
                    {
                        connectionProfileRoleService.DeleteConnectionProfileFromUser(currentUser.Id);
                    }
                }
            }
            catch (Exception exc)
            {
                logger.LogError(exc, $"Error: |{nameof(ManagementService)}| : {exc.Message}");
                return Result.Failure(exc.Message);
            }
            return Result.Success("User updated successfully");
        }

        /// <summary>
        /// Adds an item with an empty Value for each selected field ID that has no item yet. Items
        /// that already exist keep their value, except that a null value becomes empty. With no
        /// selection it returns at once and leaves NewDefineFieldsIds as is.
        /// </summary>
        private static void NormalizeSelectedDefinedFields(UserViewModel user)
        {
            if (user.SelectedDefineFieldsIds is null || !user.SelectedDefineFieldsIds.Any())
            {
                return;
            }

            // Creates the list only when it is null, so the selected IDs can be appended to it.
            user.NewDefineFieldsIds ??= new List<Item>();

            foreach (var selectedDefineFieldId in user.SelectedDefineFieldsIds)
            {
                // Matches on IdExp. If an ID appears twice in the selection, the second pass finds
                // the item added by the first and does not duplicate it.
                var existingDefinedField = user.NewDefineFieldsIds.FirstOrDefault(f => f.IdExp == selectedDefineFieldId);
                if (existingDefinedField is null)
                {
                    user.NewDefineFieldsIds.Add(new Item
                    {
                        IdExp = selectedDefineFieldId,
                        Value = string.Empty
                    });
                    continue;
                }

                existingDefinedField.Value ??= string.Empty;
            }
        }

        /// <summary>
        /// Removes the user's dependent rows before the Identity account: data storage, then
        /// schedules with their executions, then private connections, then connection profiles.
        /// Each group is saved on its own. A failure part way leaves the earlier deletions saved
        /// and returns Failure. A blank or unknown ID reports success.
        /// </summary>
        public async Task<Result> DeleteUserAsync(string userId)
        {
            try
            {
                if (!string.IsNullOrEmpty(userId))
                {
                    var user = await userManager.FindByIdAsync(userId);
                    if (user is not null)
                    {
                        var dataStorage = dbContext.DataStorages.AsQueryable().Where(u=>u.UserId !=null && u.UserId == user.Id).ToList();
                        if (dataStorage.Any())
                        {
                            dbContext.DataStorages.RemoveRange(dataStorage);
                            await dbContext.SaveChangesAsync();
                        }

                        // Executions are loaded with Include so they can be removed explicitly
                        // together with their schedules.
                        var schedule = dbContext.ReportsSchedules.AsQueryable().Include(r=>r.Executions).Where( u=>u.UserId !=null && u.UserId == user.Id).ToList();
                        if (schedule.Any())
                        {
                            foreach (var reportSchedule in schedule)
                            {
                                if(reportSchedule.Executions is not null && reportSchedule.Executions.Any())
                                    dbContext.ReportsSchedulesExecutions.RemoveRange(reportSchedule.Executions);
                            }
                            dbContext.ReportsSchedules.RemoveRange(schedule);
                            await dbContext.SaveChangesAsync();
                        }

                        var privates = dbContext.ConnectionPrivate.Where(u => u.UserId != null && u.UserId == user.Id).ToList();
                        if (privates.Any())
                        {
                            dbContext.ConnectionPrivate.RemoveRange(privates);
                            await dbContext.SaveChangesAsync();
                        }

                        connectionProfileRoleService.DeleteConnectionProfileFromUser(user.Id);

                        await userManager.DeleteAsync(user);
                    }
                }
            }
            catch (Exception exc)
            {
                logger.LogError(exc, $"Error: |{nameof(ManagementService)}| DeleteUserAsync |: {exc.Message}");
                return Result.Failure(exc.Message);
            }
            return Result.Success("User deleted successfully");
        }

        /// <summary>
        /// Administrative reset that also clears any force-password-change flag, because it passes
        /// false.
        /// </summary>
        public Task<Result> UpdatePasswordAsync(string userId, string newPassword)
        {
            return UpdatePasswordAsync(userId, newPassword, false);
        }

        /// <summary>
        /// Replaces the password without needing the current one, then sets or clears the
        /// force-password-change claim. The steps run inside a database transaction that is
        /// committed only after all of them succeed. If an exception occurs first, await using
        /// disposes it uncommitted, which rolls it back.
        /// </summary>
        public async Task<Result> UpdatePasswordAsync(string userId, string newPassword, bool forcePasswordChange)
        {
            try
            {
                await using var transaction = await dbContext.Database.BeginTransactionAsync();
                var user = await userManager.FindByIdAsync(userId);
                if (user is null)
                {
                    throw new ArgumentException("User information is missing");
                }

                // Remove then add, because an administrator does not know the old password.
                // EnsureSucceeded throws on either failure, so the commit is skipped.
                EnsureSucceeded(await userManager.RemovePasswordAsync(user));
                EnsureSucceeded(await userManager.AddPasswordAsync(user, newPassword));
                await SetForcePasswordChangeAsync(user, forcePasswordChange);
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error: |{nameof(ManagementService)}| : {ex.Message}");
                return Result.Failure(ex.Message);
            }
            return Result.Success("Password updated successfully");
        }

        /// <summary>
        /// Self-service change: the current password must verify before the old one is removed and
        /// the new one added. A successful change always clears the force-password-change flag.
        /// </summary>
        public async Task<Result> UpdatePasswordAsync(string userId, string currentPassord, string newPassword)
        {
            try
            {
                await using var transaction = await dbContext.Database.BeginTransactionAsync();
                var user = await userManager.FindByIdAsync(userId);
                if (user is null)
                {
                    throw new ArgumentException("User information is missing");
                }

                if (!await userManager.CheckPasswordAsync(user, currentPassord))
                {
                    throw new ArgumentException("Provided password is not correct for current user");
                }

                EnsureSucceeded(await userManager.RemovePasswordAsync(user));
                EnsureSucceeded(await userManager.AddPasswordAsync(user, newPassword));
                await SetForcePasswordChangeAsync(user, false);
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error: |{nameof(ManagementService)}| : {ex.Message}");
                return Result.Failure(ex.Message);
            }
            return Result.Success("Password updated successfully");
        }

        /// <summary>
        /// Leaves the user with at most one claim of type NorvaVel.ForcePasswordChange. Existing
        /// ones are removed first, and a single claim with value "True" is added only when required
        /// is true.
        /// </summary>
        private async Task SetForcePasswordChangeAsync(IdentityUser user, bool required)
        {
            var claims = (await userManager.GetClaimsAsync(user))
                .Where(claim => claim.Type == "NorvaVel.ForcePasswordChange")
                .ToList();

            if (claims.Count > 0)
            {
                EnsureSucceeded(await userManager.RemoveClaimsAsync(user, claims));
            }

            if (required)
            {
                EnsureSucceeded(await userManager.AddClaimAsync(user, new Claim(
                    "NorvaVel.ForcePasswordChange",
                    bool.TrueString)));
            }
        }

        /// <summary>
        /// Turns a failed IdentityResult into an ArgumentException carrying the first error
        /// description, or a generic message if there is none. The callers' catch blocks turn it
        /// into Result.Failure.
        /// </summary>
        private static void EnsureSucceeded(IdentityResult result)
        {
            if (!result.Succeeded)
            {
                throw new ArgumentException(result.Errors.FirstOrDefault()?.Description ?? "Identity update failed.");
            }
        }

        /// <summary>
        /// Returns a single user for editing, or null when the ID is null. Unlike GetUsersAsync,
        /// Role holds role IDs, in the same form that CreateUserAsync and UpdateUserAsync read
        /// back.
        /// </summary>
        public async Task<UserViewModel> GetUserAsync(string userId)
        {
            if (userId is null)
            {
                return null;
            }
            var user = await userManager.FindByIdAsync(userId);
            var roles = await userManager.GetRolesAsync(user);
            // Takes the Id of each role kept by WhereEqualsAny against the user's role names,
            // giving the IDs that the edit model expects.
            var roleIds = roleManager.Roles
                .WhereEqualsAny(roles, role => role.Name)
                .Select(role => role.Id)
                .ToArray();
            // Selected fields come from GetAllFor and values from GetUserDefinedField, so the two
            // lists can differ in content.
            var useDefinedField = definedFields.GetAllFor(user.Id).ToList();
            var allDefinedFields = definedFields.GetUserDefinedField(user.Id).ToList();
            var connectionProfile = dbContext.ConnectionProfilesRoles.Where(r => r.UserId == user.Id).Select(r => r.ConnectionProfileId).ToList();
            return new UserViewModel()
            {
                CurrentId = user.Id,
                Email = user.Email,
                Name = user.UserName,
                Role = roleIds,
                IsActive = user.EmailConfirmed,
                DefineFields = useDefinedField.Any() ? useDefinedField.Select(f => f.Name).Aggregate((i, j) => $"{i},{j}") : null,
                SelectedDefineFieldsIds  = useDefinedField.Any() ? useDefinedField.Select(f => f.Id).ToArray() : null,
                NewDefineFieldsIds = allDefinedFields.Any() ? allDefinedFields.Select(f => new Item {IdExp = f.DefinedFieldId, Value = f.Value}).ToList() : null,
                SelectedConnectionProfiles = connectionProfile.ToArray(),
                HasPublisherRole = roles.Contains("Publisher")
            };
        }

        /// <summary>
        /// The account starts unconfirmed and uses the email as the user name. Empty or unknown
        /// role entries are skipped. Unlike CreateUserAsync, no defined fields are saved.
        /// </summary>
        public async Task<Result> CreateUserInvitationAccountAsync(UserViewModel user)
        {
            // Any exception, including the one thrown for a failed creation, is logged and
            // returned as Result.Failure with its message.
            try
            {
                if (user is not null)
                {
                    var newUser = new IdentityUser
                    {
                        UserName = user.Email,
                        Email = user.Email,
                        EmailConfirmed = false
                    };

                    //This is a temporary password, The user will reset it when it uses the invite url address
                    var temporaryPassword = "@" + Guid.NewGuid().ToString().Replace("-", "") + "A$";
                    
                    var userCreateResult = await userManager.CreateAsync(newUser, temporaryPassword);
                    if (!userCreateResult.Succeeded)
                        throw new Exception(userCreateResult.Errors.FirstOrDefault().Description);

                    // Iterates user.Role directly, so that array must be non-null. A Publisher
                    // match records its ID for the profile step.
                    foreach (var role in user.Role)
                    {
                        if (string.IsNullOrEmpty(role))
                            continue;
                        var identityRole = await roleManager.FindByIdAsync(role);
                        if (identityRole is null)
                            continue;
                        if (identityRole.Name == "Publisher")
                        {
                            user.PublisherRoleId = identityRole.Id;
                        }
                        await userManager.AddToRoleAsync(newUser, identityRole.Name);
                    }

                    // Connection profiles are assigned only when a Publisher role was among the
                    // roles applied and profiles were selected. Otherwise none are assigned.
                    if (!string.IsNullOrEmpty(user.PublisherRoleId) && user.SelectedConnectionProfiles is not null &&
                        user.SelectedConnectionProfiles.Any())
                    {
                        connectionProfileRoleService.AssignConnectionProfileToRole(user.PublisherRoleId, newUser.Id,
                            user.SelectedConnectionProfiles);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error: |{nameof(ManagementService)}| : {ex.Message}");
                return Result.Failure(ex.Message);
            }
            return Result.Success("User created successfully");
        }
    }
}
