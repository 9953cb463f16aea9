/*
 * Builds the program's host for integration tests and gives test code an HTTP client for it.
 * In-memory settings are layered over the program's own configuration. When Registered is true, an
 * ActiveRegistration cache replaces the program's registration cache. The startup phases run
 * inside one scope, a subclass seeds through SeedAsync, and then the server starts. DisposeAsync
 * stops the host and deletes its database. Tests reach the server through TestClient, whose
 * CookieHandler keeps cookies in a CookieContainer shared with the client. SignInAsync and
 * SignedInClientAsync pair a login post with antiforgery tokens from AntiforgeryTokenAsync, which
 * puts the cookie half into that same container. AuthenticatorCode works apart from the host.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Web.Services;
using SolriLor;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The program's host as Program.CreateHostBuilder builds it, on TestServer and a fresh MariaDB
/// database, taken through Main's phases and started. Behind the registration check: the test host
/// answers the registration cache as active (the program's own cache stays unregistered).
/// Share one per test class with IClassFixture&lt;ProgramHost&gt;.
/// </summary>
public class ProgramHost : IAsyncLifetime
{
    /// <summary>
    /// Credentials of the administrator the program seeds. AdminPassword is passed to the program
    /// as SeedAdministratorPassword, and SignedInClientAsync signs in with both by default.
    /// </summary>
    public const string AdminName = "Administrator";
    public const string AdminPassword = "Seeded@Admin0001";

    /// <summary>
    /// Set once InitializeAsync has built the host and null before that, so every helper below
    /// needs initialization to have run.
    /// </summary>
    public IHost Host { get; private set; }

    /// <summary>Settings a test class adds or overrides (before InitializeAsync).</summary>
    protected virtual IDictionary<string, string> Settings => new Dictionary<string, string>();

    /// <summary>
    /// When true, the registration settings are added and ActiveRegistration replaces the
    /// registration cache. A subclass returns false to run against the program's own cache and
    /// appsettings values.
    /// </summary>
    protected virtual bool Registered => true;

    /// <summary>What a test class stores after Main's phases, before the host starts.</summary>
    protected virtual Task SeedAsync(IServiceProvider services) => Task.CompletedTask;

    /// <summary>
    /// Settings are built in three layers, each overwriting the last by key: the defaults here,
    /// then the registration values, then the subclass's Settings. A test class can therefore
    /// replace even the connection string or the authentication method.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Each host gets its own database from TestDatabase.Fresh, and DisposeAsync deletes it
        // with EnsureDeleted.
        var connection = TestDatabase.Fresh();
        var settings = new Dictionary<string, string>
        {
            ["DatabaseType"] = "MYSQL",
            ["ConnectionStrings:DefaultConnection"] = connection.ConnectionString,
            ["Authentication:Method"] = "Default",
            ["SeedAdministratorPassword"] = AdminPassword
        };
        // A registered installation has the registration values the vendor issues; an unregistered
        // one keeps appsettings.json's.
        if (Registered)
            (settings["Registration:CompanyID"], settings["Registration:LicenseKey"]) = ("1", "test-host");
        foreach (var setting in Settings)
            settings[setting.Key] = setting.Value;
        // The in-memory source is added after the configuration sources the program's builder sets
        // up, so its keys win. Replace removes the program's registration of
        // IRegistrationAuthorizationCache and registers ActiveRegistration as a singleton in its
        // place.
        Host = Program.CreateHostBuilder([])
            .ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(settings))
            .ConfigureWebHost(web => web.UseTestServer())
            .ConfigureServices(services =>
            {
                if (Registered)
                    services.Replace(ServiceDescriptor.Singleton<IRegistrationAuthorizationCache, ActiveRegistration>());
            })
            .Build();

        // All phases share one scope, so scoped services such as the database context are one
        // instance across the steps. The scope is disposed before the host starts.
        using (var scope = Host.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            // Migration comes first so that every step after it runs against a schema at the
            // latest migration.
            services.GetRequiredService<WebReportsDatabaseContext>().Database.Migrate();
            services.GetRequiredService<IConfigurationService>().SetDefaultConfiguration();
            await services.GetRequiredService<ISeedData>().InitAsync();
            services.GetRequiredService<IRegistrationService>().MigrationProcess();
            // When Registered is true, this resolves to ActiveRegistration, whose RefreshAsync
            // does nothing, so the cache stays active.
            await services.GetRequiredService<IRegistrationAuthorizationCache>().RefreshAsync();
            await services.GetRequiredService<ExtensionEntitlementService>().RefreshAsync();
            await services.GetRequiredService<IExtensionSchemaManager>().ApplyAsync();
            // Subclass seeding runs after the program's own phases, so it can build on whatever
            // they stored.
            await SeedAsync(services);
            // Takes the root provider rather than the scoped one, because this scope ends before
            // the host starts.
            Program.RegisterStartupNotification(Host.Services);
        }
        await Host.StartAsync();
    }

    /// <summary>
    /// The host stops first so its background work ends before the database is deleted. A new scope
    /// is needed because the scope from InitializeAsync is already disposed.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        using (var scope = Host.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<WebReportsDatabaseContext>().Database.EnsureDeleted();
        Host.Dispose();
    }

    /// <summary>
    /// Resolves from the caller's scope, so scoped services such as UserManager live only as long
    /// as that scope.
    /// </summary>
    public T Service<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>A client that keeps cookies and does not follow redirects.</summary>
    public TestClient Client() => new TestClient(new CookieHandler(Host.GetTestServer().CreateHandler()));

    /// <summary>Adds a user with the given roles.</summary>
    public async Task<IdentityUser> CreateUserAsync(string userName, string password, params string[] roles)
    {
        using var scope = Host.Services.CreateScope();
        var users = Service<UserManager<IdentityUser>>(scope);
        var user = new IdentityUser(userName) { Email = userName + "@example.com", EmailConfirmed = true };
        var result = await users.CreateAsync(user, password);
        // A failed CreateAsync, for example a password that breaks the Identity rules, fails the
        // test with every error description joined by "; ".
        Assert.True(result.Succeeded, string.Join("; ", result.Errors.Select(e => e.Description)));
        if (roles.Length > 0)
            await users.AddToRolesAsync(user, roles);
        return user;
    }

    /// <summary>Signs in through POST /Login as the sign-in form does; the client then holds the cookie.</summary>
    public async Task<HttpResponseMessage> SignInAsync(TestClient client, string userName, string password)
    {
        // The token is made for an anonymous user because the login form is posted before any
        // sign-in. It pairs with the antiforgery cookie the same call puts into the client.
        var token = await AntiforgeryTokenAsync(client, null);
        return await client.PostAsync("/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["UserName"] = userName,
            ["Password"] = password,
            ["__RequestVerificationToken"] = token
        }));
    }

    public async Task<TestClient> SignedInClientAsync(string userName = AdminName, string password = AdminPassword)
    {
        var client = Client();
        var response = await SignInAsync(client, userName, password);
        // Login must answer with a redirect, so a rejected user name or password fails here.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The antiforgery header for the signed-in user rides on every later request.
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await AntiforgeryTokenAsync(client, userName));
        return client;
    }

    /// <summary>
    /// An antiforgery request token for the user (null: anonymous), as a page would hold it; its
    /// cookie half goes into the client's cookies.
    /// </summary>
    public async Task<string> AntiforgeryTokenAsync(TestClient client, string userName)
    {
        using var scope = Host.Services.CreateScope();
        // A detached HttpContext, never sent anywhere, lets the antiforgery service make tokens
        // outside the request pipeline.
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        if (userName != null)
        {
            var users = Service<UserManager<IdentityUser>>(scope);
            // The principal is built the way sign-in builds it, so the request token carries the
            // identity the server later reads from the auth cookie.
            context.User = await Service<SignInManager<IdentityUser>>(scope).CreateUserPrincipalAsync(await users.FindByNameAsync(userName));
        }
        var cookies = client.Cookies;
        var cookieName = Service<IOptions<AntiforgeryOptions>>(scope).Value.Cookie.Name;
        // If the client already holds an antiforgery cookie, it is put on the context so that
        // GetAndStoreTokens reuses its cookie token. A request token made against any other cookie
        // token would not validate with the cookie the client sends.
        var existing = cookies.GetCookies(client.BaseAddress)[cookieName];
        if (existing != null)
            context.Request.Headers.Cookie = cookieName + "=" + existing.Value;
        // GetAndStoreTokens also writes a Set-Cookie to the detached response, which nothing
        // reads. So when there was no cookie, the new cookie token is added to the client by hand
        // below.
        var tokens = Service<IAntiforgery>(scope).GetAndStoreTokens(context);
        if (existing == null)
            cookies.Add(client.BaseAddress, new Cookie(cookieName, tokens.CookieToken));
        return tokens.RequestToken;
    }

    /// <summary>The time-based code (RFC 6238: HMAC-SHA1, 30 seconds, 6 digits) of a base32 key at a time.</summary>
    public static string AuthenticatorCode(string key, DateTimeOffset time)
    {
        var secret = new List<byte>();
        int buffer = 0, bits = 0;
        // Base32 decoding: each character adds its 5-bit alphabet index to buffer, and whenever 8
        // or more bits are pending the top 8 become a byte. Example: for "ME", M=12 leaves 5 bits;
        // then E=4 gives buffer 12<<5|4 = 388 and 10 bits, so byte 388>>2 = 97 is emitted and 2
        // bits remain. At most 12 bits are ever pending, so the 0xFFFF mask drops only bits
        // already used. Padding is trimmed and case ignored.
        foreach (var c in key.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5 | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c)) & 0xFFFF;
            if ((bits += 5) >= 8)
                secret.Add((byte)(buffer >> (bits -= 8)));
        }
        var counter = new byte[8];
        // Moving factor: whole 30-second steps since the Unix epoch, written as an 8-byte
        // big-endian counter. For example, 59 seconds gives step 1.
        BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(secret.ToArray(), counter);
        // Dynamic truncation: the low 4 bits of the last hash byte pick an offset from 0 to 15 in
        // the 20-byte hash, and four bytes from there are read big-endian. The sign bit is cleared
        // and the value taken modulo 1,000,000, then zero-padded, so 123 becomes "000123".
        return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0xF)) & 0x7FFFFFFF) % 1000000).ToString("D6");
    }

    /// <summary>
    /// Reports an initialized, active registration and accepts every email domain. Its identity
    /// values match the CompanyID and LicenseKey added to settings, and RefreshAsync does nothing,
    /// so the startup refresh cannot turn it inactive.
    /// </summary>
    private sealed class ActiveRegistration : IRegistrationAuthorizationCache
    {
        public bool IsInitialized => true;
        public bool IsActive => true;
        public bool IsEmailDomainValid(string email) => true;

        public bool TryGetCompletedReportIdentity(out int companyId, out string uniqueId)
        {
            companyId = 1;
            uniqueId = "test-host";
            return true;
        }

        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// With this base address, tests can pass relative paths, and cookies are stored and looked up
    /// under it.
    /// </summary>
    public sealed class TestClient : HttpClient
    {
        internal TestClient(CookieHandler handler) : base(handler)
        {
            Cookies = handler.Cookies;
            BaseAddress = new Uri("http://localhost");
        }

        public CookieContainer Cookies { get; }
    }

    /// <summary>
    /// Acts as a cookie jar: each request gets the container's cookies for its URI, and each
    /// Set-Cookie of the response is stored against that URI.
    /// </summary>
    public sealed class CookieHandler : DelegatingHandler
    {
        public CookieContainer Cookies { get; } = new CookieContainer();

        public CookieHandler(HttpMessageHandler inner) : base(inner)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request URI is absolute by now, because HttpClient combines relative paths with
            // BaseAddress before the handler runs.
            var header = Cookies.GetCookieHeader(request.RequestUri);
            if (!string.IsNullOrEmpty(header))
                request.Headers.Add("Cookie", header);
            var response = await base.SendAsync(request, cancellationToken);
            if (response.Headers.TryGetValues("Set-Cookie", out var values))
                foreach (var value in values)
                    Cookies.SetCookies(request.RequestUri, value);
            return response;
        }
    }
}
