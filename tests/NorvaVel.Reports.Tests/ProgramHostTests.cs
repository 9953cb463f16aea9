using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Services;
using NorvaVel.Reports.Web.HostedServices.QueueTypes;
using NorvaVel.Reports.Web.Services;
using SolriLor;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The program's host as Program.CreateHostBuilder builds it, served by TestServer, on a fresh
/// database of the MariaDB of scripts/mariadb.sh (or the server named by WEBREPORTS_TEST_MYSQL).
/// </summary>
public class ProgramHostTests
{
    [Fact]
    public async Task TheHostStartsAfterMainsPhasesSeedsAndServes()
    {
        var connection = TestDatabase.Fresh();
        using IHost host = Program.CreateHostBuilder([])
            .ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DatabaseType"] = "MYSQL",
                ["ConnectionStrings:DefaultConnection"] = connection.ConnectionString,
                ["Authentication:Method"] = "Default"
            }))
            .ConfigureWebHost(web => web.UseTestServer())
            .Build();

        try
        {
            // The phases of Program.Main, in its order, before the host runs.
            using (var scope = host.Services.CreateScope())
            {
                var services = scope.ServiceProvider;
                services.GetRequiredService<WebReportsDatabaseContext>().Database.Migrate();
                services.GetRequiredService<IConfigurationService>().SetDefaultConfiguration();
                await services.GetRequiredService<ISeedData>().InitAsync();
                services.GetRequiredService<IRegistrationService>().MigrationProcess();
                await services.GetRequiredService<IRegistrationAuthorizationCache>().RefreshAsync();
                await services.GetRequiredService<ExtensionEntitlementService>().RefreshAsync();
                await services.GetRequiredService<IExtensionSchemaManager>().ApplyAsync();
            }
            await host.StartAsync();

            using (var scope = host.Services.CreateScope())
            {
                var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
                foreach (var role in WebReportsKeys.Roles.Default)
                    Assert.True(await roleManager.RoleExistsAsync(role), role);
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
                var administrator = await userManager.FindByNameAsync("Administrator");
                Assert.True(await userManager.IsInRoleAsync(administrator, WebReportsKeys.Roles.ADMIN));
            }

            var response = await host.GetTestClient().GetAsync("/Reports/Index");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/Login", response.Headers.Location.AbsolutePath);

            var ran = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await host.Services.GetRequiredService<BackgroundTaskQueue>().QueueAsync((cancellationToken, scope) =>
            {
                ran.SetResult(scope.ServiceProvider.GetService<IConfigurationService>() != null);
                return default;
            });
            Assert.True(await ran.Task.WaitAsync(TimeSpan.FromSeconds(30)));

            await host.StopAsync();
        }
        finally
        {
            using var scope = host.Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>().Database.EnsureDeleted();
        }
    }
}
