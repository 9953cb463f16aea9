using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace NorvaVel.Reports.Services
{
	public class WindowsAuthenticationService : IWindowsAuthenticationService
	{
		private readonly UserManager<IdentityUser> userManager;

		private readonly RoleManager<IdentityRole> roleManager;

		private readonly IOptions<ActiveDirectoryOptions> adOptions;

		private readonly IBackgroundTaskQueue backgroundTaskQueue;

		private readonly ILogger<WindowsAuthenticationService> logger;

		private ContextType CurrentContextType => ContextType.Domain;

		public WindowsAuthenticationService(UserManager<IdentityUser> userManager, RoleManager<IdentityRole> roleManager, ITaskQueueFactory taskQueueFactory, IOptions<ActiveDirectoryOptions> adOptions, ILogger<WindowsAuthenticationService> logger)
		{
			this.userManager = userManager;
			this.roleManager = roleManager;
			this.adOptions = adOptions;
			this.logger = logger;
			// The queue is resolved once at construction, by a name equal to
			// WebReportsKeys.TaskQueueTypes.BackgroundTaskQueue.
			backgroundTaskQueue = taskQueueFactory.GetTaskQueue("BackgroundTaskQueue");
		}

		public bool IsAdmin(string userName)
		{
			if (string.IsNullOrEmpty(userName))
			{
				return false;
			}
			// Entries are trimmed and compared ignoring case under the invariant culture, e.g.
			// Admin set to "CORP\alice; CORP\bob" makes "corp\BOB" an admin.
			return adOptions.Value.Admin.Split([";", ","], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(userName, StringComparer.InvariantCultureIgnoreCase);
		}

		public async Task CreateUsersFromWindowsAccountAsync(IEnumerable<InviteEmail> windowsAccounts, string[] roles, string invitationEmail)
		{
			foreach (InviteEmail account in windowsAccounts)
			{
				try
				{
					// GetUser returns null for an empty name or an unset Domain, and throws for a
					// domain outside the list; the catch below logs that account and moves on.
					UserPrincipal userPrincipal = GetUser(account.Value);
					if (userPrincipal != null)
					{
						using (userPrincipal)
						{
							IdentityUser newUser = new IdentityUser
							{
								Id = userPrincipal.Sid.Value,
								UserName = account.Value ?? "",
								Email = userPrincipal.EmailAddress,
								EmailConfirmed = true
							};
							// An existing user with that name is left untouched, roles included,
							// so repeated calls for the same accounts skip them.
							if (await userManager.FindByNameAsync(newUser.UserName) != null)
							{
								continue;
							}
							logger.LogApplication("WindowsAuthenticationService | Creating User:" + newUser.UserName, "Background", "Info");
							IdentityResult createResult = await userManager.CreateAsync(newUser);
							if (!createResult.Succeeded)
							{
								// Turning a failed create into an exception sends it to the
								// per-account catch, so no roles or email follow for that account.
								throw new InvalidOperationException(string.Join("; ", createResult.Errors.Select(e => e.Description)));
							}
							foreach (string curRoleId in roles)
							{
								logger.LogApplication("WindowsAuthenticationService | Adding role: " + curRoleId + " to User:" + newUser.UserName, "Background", "Info");
								// roles holds role Ids, not names, so each one is resolved to its
								// name because AddToRoleAsync takes the name.
								IdentityRole role = await roleManager.FindByIdAsync(curRoleId);
								await userManager.AddToRoleAsync(newUser, role.Name);
							}
							if (!string.IsNullOrEmpty(newUser.Email))
							{
								// Sending is queued to run later in its own service scope, which
								// the delegate disposes; accounts with no directory email get no
								// invitation.
								await backgroundTaskQueue.QueueAsync(async delegate(System.Threading.CancellationToken tokne, IServiceScope scope)
								{
									using (scope)
									{
										scope.ServiceProvider.GetService<IEmailSender>().Send(newUser.Email, "WebReports - Account activation", invitationEmail);
									}
								});
							}
						}
					}
				}
				catch (Exception ex)
				{
					ILogger<WindowsAuthenticationService> logger = this.logger;

					logger.LogApplication("WindowsAuthenticationService | CreateUsersFromWindowsAccountAsync | User: " + account.Value + " | Error: " + (ex.InnerException?.Message ?? ex.Message), "User", "Error");
				}
			}
		}

		/// <summary>
		/// Blocks on each Identity call. Each configured admin with no Identity user yet and an
		/// enabled domain account is created with the Admin role. Entries are split but not
		/// trimmed.
		/// </summary>
		public void SeedAdmin()
		{
			if (!string.IsNullOrEmpty(adOptions.Value.Admin))
			{
				string[] administrators = adOptions.Value.Admin.Split([";", ","], StringSplitOptions.RemoveEmptyEntries);
				foreach (string adminName in administrators)
				{
					try
					{
						if (userManager.FindByNameAsync(adminName).GetAwaiter().GetResult() == null && Exists(adminName))
						{
							UserPrincipal user = GetUser(adminName);
							IdentityUser newUser = new IdentityUser
							{
								Id = user.Sid.Value,
								UserName = adminName ?? "",
								Email = user.EmailAddress,
								EmailConfirmed = true
							};
							userManager.CreateAsync(newUser).GetAwaiter().GetResult();
							userManager.AddToRoleAsync(newUser, "Admin").GetAwaiter().GetResult();
						}
					}
					catch (Exception ex)
					{
						ILogger<WindowsAuthenticationService> logger = this.logger;

						logger.LogApplication("WindowsAuthenticationService | GetDomainUsers | SeedAdmin: " + adminName + " | Error: " + (ex.InnerException?.Message ?? ex.Message), "User", "Error");
					}
				}
			}
		}

		public bool Exists(string userName)
		{
			if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(adOptions.Value.Domain))
			{
				return false;
			}
			string[] parts = userName.Split(["\\"], StringSplitOptions.RemoveEmptyEntries);
			CheckUserDomain(parts[0]);
			using PrincipalContext domainContext = new PrincipalContext(CurrentContextType, parts[0]);
			UserPrincipal u = UserPrincipal.FindByIdentity(domainContext, parts[1]);
			if (u?.Enabled ?? false)
			{
				return true;
			}
			return false;
		}

		public IEnumerable<Item> GetDomainUsers()
		{
			// Returns null when no domain is configured, but an empty list when domains are set
			// and none yields users, so callers must handle both.
			if (string.IsNullOrEmpty(adOptions.Value.Domain))
			{
				return null;
			}
			string[] domains = adOptions.Value.Domain.Split([";", ","], StringSplitOptions.RemoveEmptyEntries);
			List<Item> users = new List<Item>();
			foreach (string domain in domains)
			{
				try
				{
					using PrincipalContext context = new PrincipalContext(CurrentContextType, domain);
					UserPrincipal user = new UserPrincipal(context)
					{
						Enabled = true
					};
					using PrincipalSearcher searcher = new PrincipalSearcher(user);
					PrincipalSearchResult<Principal> results = searcher.FindAll();
					if (results.Any())
					{
						foreach (UserPrincipal u in results)
						{
							// Value is rebuilt as domain\SamAccountName, the same form that Exists
							// and GetUser parse, so a chosen item's Value can be passed back to
							// them.
							users.Add(new Item
							{
								Value = domain + "\\" + u.SamAccountName,
								Name = u.DisplayName,
								Description = u.EmailAddress
							});
						}
					}
				}
				catch (Exception ex)
				{
					ILogger<WindowsAuthenticationService> logger = this.logger;

					logger.LogApplication("WindowsAuthenticationService | GetDomainUsers | DOMAIN: " + domain + " | Error: " + (ex.InnerException?.Message ?? ex.Message), "User", "Error");
				}
			}
			return users;
		}

		private UserPrincipal GetUser(string userName)
		{
			if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(adOptions.Value.Domain))
			{
				return null;
			}
			string[] parts = userName.Split(["\\"], StringSplitOptions.RemoveEmptyEntries);
			CheckUserDomain(parts[0]);
			PrincipalContext domainContext = new PrincipalContext(CurrentContextType, parts[0]);
			return UserPrincipal.FindByIdentity(domainContext, parts[1]);
		}

		private void CheckUserDomain(string domain)
		{
			if (!string.IsNullOrEmpty(adOptions.Value.Domain))
			{
				string[] domains = adOptions.Value.Domain.Split([";", ","], StringSplitOptions.RemoveEmptyEntries);
				// Contains is exact and case-sensitive here, so corp\alice fails when the option
				// lists CORP.
				if (!domains.Contains(domain))
				{
					throw new ArgumentNullException("User does not belong to any defined domain");
				}
			}
		}
	}
}
