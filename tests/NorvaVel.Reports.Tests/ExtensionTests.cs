/*
 * Checks how customer extension packages are loaded and how module SQL is vetted. WritePackage
 * lays out a package under the content root: a copy of this test assembly as entry DLL, one
 * migration, a manifest holding each file's SHA-256, and a signature file with the signer
 * certificate and an RSA signature over the exact manifest bytes. Bootstrap runs the bootstrapper
 * with in-memory settings that trust the signer's thumbprint; tests then read the single module's
 * status and detail from the catalog. A schema manager run under an inactive registration and
 * direct calls to ExtensionSqlSafety are tested on their own. Dispose removes the certificate and
 * the temporary folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using NorvaVel.Reports.Web.Services;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// A signed package folder (this test assembly as its entry DLL, one migration) checked by the
/// bootstrapper. The signer is trusted through Extensions:TrustedSignerThumbprints, which the
/// bootstrapper honours only in Development, so the host environment here is Development.
/// </summary>
public sealed class ExtensionTests : IDisposable
{
    /// <summary>
    /// The table prefix written into the manifest and passed to the SQL checks; tables starting
    /// with it count as the module's own.
    /// </summary>
    private const string Prefix = "WRX_ACME_KIT_";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty content root.
    /// </summary>
    private readonly string contentRoot = Directory.CreateTempSubdirectory("webreports-extensions-").FullName;
    /// <summary>
    /// Self-signed signer whose thumbprint Configuration lists as trusted.
    /// </summary>
    private readonly X509Certificate2 signer = CreateSigner("CN=Trusted package signer");

    public void Dispose()
    {
        signer.Dispose();
        Directory.Delete(contentRoot, recursive: true);
    }

    /// <summary>
    /// Each case breaks exactly one check, and the full status detail is compared, including the
    /// joined messages of the last two.
    /// </summary>
    [Theory]
    [InlineData("tampered file", "Package file 'migrations/001.sql' did not match its SHA-256 hash.")]
    [InlineData("edited manifest", "The document signature is invalid.")]
    [InlineData("untrusted signer", "The signing certificate is not in the configured NorvaVel trust list.")]
    [InlineData("no entry assembly", "The entry assembly path is required. The entry assembly must be a DLL.")]
    [InlineData("invalid file path", "The signed manifest references missing package file 'bad\0name'. The package file path is invalid: Null character in path. (Parameter 'path')")]
    public void PackageFailingItsChecksEndsFailedWithTheReason(string fault, string reason)
    {
        using var untrusted = CreateSigner("CN=Untrusted package signer");
        // Manifest edits are applied before the manifest is hashed and signed, so the signature
        // stays valid and only the content checks fail.
        var package = WritePackage(fault == "untrusted signer" ? untrusted : signer, fault switch
        {
            "no entry assembly" => json => json.Replace("\"entryAssembly\":\"acme.kit.dll\",", ""),
            "invalid file path" => json => json.Replace("\"files\":{", "\"files\":{\"bad\\u0000name\":\"00\","),
            _ => null
        });
        var manifest = Path.Combine(package, "extension.json");
        // Changed after signing, so only the file's recorded hash no longer matches.
        if (fault == "tampered file")
            File.AppendAllText(Path.Combine(package, "migrations", "001.sql"), " ");
        // Changed after signing, so the signature no longer matches the manifest bytes.
        if (fault == "edited manifest")
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("Acme kit", "Acme kit!"));

        // A fresh service collection, and exactly one module is expected in the catalog.
        var module = Assert.Single(Bootstrap(new ServiceCollection()).Catalog.GetAll());

        Assert.Equal(ExtensionLoadStatus.Failed, module.Status);
        Assert.Equal(reason, module.StatusDetail);
    }

    [Fact]
    public async Task WithTheRegistrationInactiveEveryModuleIsDisabledAndNoSqlRuns()
    {
        WritePackage(signer);
        var services = new ServiceCollection();
        var catalog = Bootstrap(services).Catalog;
        // A valid, trusted package ends bootstrap as Configured, before any schema work happens.
        Assert.Equal(ExtensionLoadStatus.Configured, Assert.Single(catalog.GetAll()).Status);
        var connection = TestDatabase.Server();
        using var database = new WebReportsDatabaseContext(new DbContextOptionsBuilder<WebReportsDatabaseContext>()
            .UseMySQL(connection.ConnectionString).Options);
        var opened = 0;
        // Counts transitions into Open; the final assertion expects none, showing ApplyAsync never
        // opened the database.
        database.Database.GetDbConnection().StateChange += (_, change) => opened += change.CurrentState == System.Data.ConnectionState.Open ? 1 : 0;
        using var provider = services.BuildServiceProvider();

        // The registration reports itself initialised but not active, which disables the module.
        await new ExtensionSchemaManager(database, catalog, Configuration(), new InactiveRegistration(),
                provider.GetRequiredService<ExtensionEntitlementSnapshotAccessor>(),
                provider.GetRequiredService<IOptions<ExtensionHostOptions>>(),
                NullLogger<ExtensionSchemaManager>.Instance)
            .ApplyAsync();

        var module = Assert.Single(catalog.GetAll());
        Assert.Equal(ExtensionLoadStatus.Disabled, module.Status);
        Assert.Equal("WebReports registration is not active.", module.StatusDetail);
        Assert.Equal(0, opened);
    }

    [Fact]
    public void SqlSafetyRefusesTablesOutsideTheModulePrefix()
    {
        // Accepted forms: prefixed tables, apostrophes inside double-quoted names, aliases, joins,
        // comma lists, INSERT IGNORE, and foreign keys between prefixed tables.
        ExtensionSqlSafety.ValidateMigrationBatch("CREATE TABLE WRX_ACME_KIT_Items (Id int NOT NULL)", Prefix);
        ExtensionSqlSafety.ValidateModuleDatabaseSql("SELECT Id FROM WRX_ACME_KIT_Items", Prefix, allowWrites: false);
        ExtensionSqlSafety.ValidateModuleDatabaseSql("SELECT \"Owner's name\" FROM WRX_ACME_KIT_Items", Prefix, allowWrites: false);
        foreach (var sql in new[] { "SELECT i.Id FROM WRX_ACME_KIT_Items i, WRX_ACME_KIT_Tags t WHERE t.ItemId = i.Id ORDER BY i.Id, t.Id",
                     "DELETE i FROM WRX_ACME_KIT_Items i JOIN WRX_ACME_KIT_Tags t ON t.ItemId = i.Id", "INSERT IGNORE INTO WRX_ACME_KIT_Items (Id) VALUES (@id)" })
            ExtensionSqlSafety.ValidateModuleDatabaseSql(sql, Prefix, allowWrites: true);
        ExtensionSqlSafety.ValidateMigrationBatch("ALTER TABLE WRX_ACME_KIT_Tags ADD FOREIGN KEY (ItemId) REFERENCES WRX_ACME_KIT_Items (Id) ON DELETE CASCADE", Prefix);

        // Refusals name the table that falls outside the prefix.
        Assert.Contains("AspNetUsers", Assert.Throws<InvalidOperationException>(
            () => ExtensionSqlSafety.ValidateMigrationBatch("DROP TABLE AspNetUsers", Prefix)).Message);
        Assert.Contains("AspNetUsers", Assert.Throws<InvalidOperationException>(
            () => ExtensionSqlSafety.ValidateModuleDatabaseSql("SELECT * FROM AspNetUsers", Prefix, allowWrites: false)).Message);
        Assert.Contains("AspNetUsers", Assert.Throws<InvalidOperationException>(
            () => ExtensionSqlSafety.ValidateModuleDatabaseSql("SELECT \"Owner's name\" FROM AspNetUsers WHERE \"Owner's id\" = 1", Prefix, allowWrites: false)).Message);
        // With bracketed names the apostrophe is what gets reported, whereas the double-quoted
        // form above reaches the table check.
        Assert.Contains("apostrophe", Assert.Throws<InvalidOperationException>(
            () => ExtensionSqlSafety.ValidateModuleDatabaseSql("SELECT [Owner's name] FROM AspNetUsers WHERE [Owner's id] = 1", Prefix, allowWrites: false)).Message);
        // A table reached only inside a subquery is still refused.
        Assert.Contains("AspNetUsers", Assert.Throws<InvalidOperationException>(
            () => ExtensionSqlSafety.ValidateModuleDatabaseSql("DELETE FROM WRX_ACME_KIT_Items WHERE Id IN (SELECT Id FROM AspNetUsers)", Prefix, allowWrites: true)).Message);
        // DELETE without FROM, INSERT without INTO and a second table after a comma name their tables too.
        foreach (var sql in new[] { "DELETE AspNetUsers WHERE Id = 1", "INSERT AspNetUsers (Id) VALUES (1)", "SELECT i.Id FROM WRX_ACME_KIT_Items i, AspNetUsers u" })
            Assert.Contains("AspNetUsers", Assert.Throws<InvalidOperationException>(
                () => ExtensionSqlSafety.ValidateModuleDatabaseSql(sql, Prefix, allowWrites: true)).Message);

        // A second statement that follows the first without a semicolon is refused.
        foreach (var allowWrites in new[] { false, true })
            Assert.Contains("TRUNCATE", Assert.Throws<InvalidOperationException>(
                () => ExtensionSqlSafety.ValidateModuleDatabaseSql("SELECT Id FROM WRX_ACME_KIT_Items TRUNCATE TABLE WRX_ACME_KIT_Items", Prefix, allowWrites)).Message);
        // The same rule for migrations: a GRANT following CREATE TABLE without a semicolon is
        // refused.
        Assert.Contains("GRANT", Assert.Throws<InvalidOperationException>(
            () => ExtensionSqlSafety.ValidateMigrationBatch("CREATE TABLE WRX_ACME_KIT_Tags (Id int NOT NULL) GRANT SELECT ON WRX_ACME_KIT_Tags TO public", Prefix)).Message);
    }

    private ExtensionBootstrapResult Bootstrap(IServiceCollection services)
        => WebReportsExtensionBootstrapper.Configure(services, Configuration(), new DevelopmentEnvironment(contentRoot), new Version(1, 0));

    private IConfiguration Configuration() => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
    {
        ["DatabaseType"] = "MYSQL",
        ["Extensions:TrustedSignerThumbprints:0"] = signer.Thumbprint
    }).Build();

    /// <summary>
    /// With no editManifest the serialised JSON is signed unchanged.
    /// </summary>
    private string WritePackage(X509Certificate2 signingCertificate, Func<string, string>? editManifest = null)
    {
        // The folder under CustomerExtensions carries the manifest id.
        var package = Directory.CreateDirectory(Path.Combine(contentRoot, "CustomerExtensions", "acme.kit")).FullName;
        // The entry DLL is this test assembly, so entryType names TestModule, which lives in it.
        File.Copy(typeof(ExtensionTests).Assembly.Location, Path.Combine(package, "acme.kit.dll"));
        Directory.CreateDirectory(Path.Combine(package, "migrations"));
        File.WriteAllText(Path.Combine(package, "migrations", "001.sql"), "CREATE TABLE WRX_ACME_KIT_Items (Id int NOT NULL)");
        // The files are written before this step because the hashes are read from disk here.
        var manifest = Encoding.UTF8.GetBytes((editManifest ?? (json => json))(JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            id = "acme.kit",
            version = "1.0.0",
            displayName = "Acme kit",
            minimumHostVersion = "1.0",
            supportedDatabaseProviders = new[] { "MySQL" },
            entryAssembly = "acme.kit.dll",
            entryType = typeof(TestModule).FullName,
            allowAdministrators = true,
            settingsSchemaVersion = 1,
            schema = new { tablePrefix = Prefix, migrations = new[] { new { id = "001", provider = "MySQL", path = "migrations/001.sql" } } },
            files = new[] { "acme.kit.dll", "migrations/001.sql" }.ToDictionary(
                file => file, file => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(package, file)))))
        })));
        // The bytes written are the same bytes that are signed below.
        File.WriteAllBytes(Path.Combine(package, "extension.json"), manifest);
        using var key = signingCertificate.GetRSAPrivateKey()!;
        // The signature file carries the DER certificate plus an RSA PKCS#1 SHA-256 signature over
        // the manifest.
        File.WriteAllText(Path.Combine(package, "extension.signature.json"), JsonSerializer.Serialize(new
        {
            certificate = Convert.ToBase64String(signingCertificate.Export(X509ContentType.Cert)),
            signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        }));
        return package;
    }

    private static X509Certificate2 CreateSigner(string subject)
    {
        // A 2048-bit RSA self-signed certificate valid from one day before now to one day after.
        using var key = RSA.Create(2048);
        return new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// An entry type that registers nothing; loading it only requires that it exists and implements
    /// the interface.
    /// </summary>
    public sealed class TestModule : IWebReportsExtension
    {
        public void ConfigureServices(IServiceCollection services, WebReportsExtensionContext context)
        {
        }
    }

    /// <summary>
    /// Development environment whose content root and web root both point at the temporary folder.
    /// </summary>
    private sealed class DevelopmentEnvironment(string contentRoot) : IWebHostEnvironment
    {
        public string EnvironmentName { get; set; } = "Development";
        public string ApplicationName { get; set; } = "NorvaVel.Reports.Tests";
        public string ContentRootPath { get; set; } = contentRoot;
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string WebRootPath { get; set; } = contentRoot;
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
    }

    /// <summary>
    /// Registration that is initialised but inactive: it rejects every email domain, has no
    /// completed-report identity and refreshes as a no-op.
    /// </summary>
    private sealed class InactiveRegistration : IRegistrationAuthorizationCache
    {
        public bool IsInitialized => true;
        public bool IsActive => false;
        public bool IsEmailDomainValid(string emailAddress) => false;

        public bool TryGetCompletedReportIdentity(out int companyId, out string uniqueId)
        {
            companyId = 0;
            uniqueId = null;
            return false;
        }

        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
