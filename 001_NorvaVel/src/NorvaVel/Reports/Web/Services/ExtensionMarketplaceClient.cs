/*
 * Lists extensions that the licensing service offers and downloads their packages to disk. Listing
 * is handed to the entitlement service with a forced refresh. Downloading first builds identity
 * fields from the current registration, then posts them with the extension's Id and Version to the
 * "Package" endpoint and streams the response into a new file. CreateRequest runs before any HTTP
 * call, so an unregistered or offline installation fails with ExtensionMarketplaceException
 * without contacting the service. The size limit is checked twice: once against the declared
 * Content-Length and again against the bytes actually read.
 */
using System.IO;
using System.Net.Http.Json;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.Options;
using NorvaVel.Reports.Web.Extensions.CustomerModules;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// Catalog entry returned by GetAvailableAsync; DownloadAsync reads only its Id and Version, so the
/// other fields do not affect the request.
/// </summary>
public sealed record AvailableExtension(
    string Id,
    string Version,
    string DisplayName,
    string Description,
    string Publisher,
    string? IconUrl,
    string? MinimumHostVersion,
    string? MaximumHostVersionExclusive,
    IReadOnlyList<string> SupportedDatabaseProviders,
    string? PackageSha256,
    string? PackageSignerThumbprint,
    long PackageSize,
    string? ReleaseNotes);

/// <summary>
/// Every failure this client raises itself uses this type, with a message meant to be shown as is.
/// </summary>
public sealed class ExtensionMarketplaceException(string message) : Exception(message);

public sealed class ExtensionMarketplaceClient(
    HttpClient httpClient,
    IRegistrationService registrationService,
    IOptions<LicensingServiceOptions> licensingOptions,
    IConfiguration configuration,
    ExtensionEntitlementService entitlements)
{
    private readonly HttpClient httpClient = httpClient;
    private readonly IRegistrationService registrationService = registrationService;
    private readonly LicensingServiceOptions licensingOptions = licensingOptions.Value;
    private readonly IConfiguration configuration = configuration;
    private readonly ExtensionEntitlementService entitlements = entitlements;

    public Task<IReadOnlyList<AvailableExtension>> GetAvailableAsync(CancellationToken cancellationToken) => entitlements.GetAvailableAsync(forceRefresh: true, cancellationToken);

    public async Task DownloadAsync(AvailableExtension extension, string destinationPath, long maximumBytes, CancellationToken cancellationToken)
    {
        // Throws here, before any request is built, when the registration is missing, incomplete
        // or offline.
        MarketplaceRequest registration = CreateRequest();
        ExtensionPackageRequest payload = new()
        {
            CompanyID = registration.CompanyID,
            Key = registration.Key,
            UniqueID = registration.UniqueID,
            WebReportsVersion = registration.WebReportsVersion,
            DatabaseProvider = registration.DatabaseProvider,
            ExtensionId = extension.Id,
            Version = extension.Version
        };
        using HttpRequestMessage message = new(HttpMethod.Post, licensingOptions.GetExtensionEndpoint("Package"))
        {
            Content = JsonContent.Create(payload)
        };
        using HttpResponseMessage response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ExtensionMarketplaceException($"The extension package download returned HTTP {(int)response.StatusCode}.");
        }
        // This check only runs when the header is present. Example: with maximumBytes 1,000 and
        // Content-Length 1,500 it throws without reading the body, which ResponseHeadersRead has
        // left unread. Without the header, the loop below still enforces the limit.
        if (response.Content.Headers.ContentLength is { } length && length > maximumBytes)
        {
            throw new ExtensionMarketplaceException("The extension package exceeds the configured maximum size.");
        }

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // CreateNew makes this throw if a file already exists at destinationPath, so an existing
        // file is never overwritten.
        await using FileStream destination = new(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        byte[] buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            int read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            total += read;
            // The count is checked before writing, so no chunk that crosses the limit reaches the
            // file. Example: with a limit of 100,000, the first read adds 81,920 and is written.
            // If the second read brings the total to 163,840, it throws before that chunk is
            // written.
            if (total > maximumBytes)
            {
                throw new ExtensionMarketplaceException("The extension package exceeds the configured maximum size.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    private MarketplaceRequest CreateRequest()
    {
        RegistrationViewModel registration = registrationService.GetRegistration();
        // The property pattern also rejects a null registration. CompanyId must have a value
        // because it is dereferenced below.
        if (registration is not { IsRegistered: true, CompanyId: not null } ||
            string.IsNullOrWhiteSpace(registration.Key) ||
            string.IsNullOrWhiteSpace(registration.UniqueID))
        {
            throw new ExtensionMarketplaceException("WebReports must have an active online registration before extensions can be installed.");
        }
        // Offline status is checked only after the registration fields have passed.
        if (registration.IsOffline)
        {
            throw new ExtensionMarketplaceException("Online licensing is required to browse or install extensions.");
        }
        return new MarketplaceRequest
        {
            CompanyID = registration.CompanyId.Value.ToString(),
            Key = registration.Key,
            UniqueID = registration.UniqueID,
            WebReportsVersion = typeof(ExtensionMarketplaceClient).Assembly.GetName().Version?.ToString() ?? "0.0.0.0",
            DatabaseProvider = ExtensionManifestValidator.NormalizeProvider(configuration["DatabaseType"] ?? "MSSQL")
        };
    }

    /// <summary>
    /// Left unsealed so ExtensionPackageRequest can add the extension fields; the package payload
    /// copies these values from the instance CreateRequest returns.
    /// </summary>
    private class MarketplaceRequest
    {
        public string? CompanyID { get; set; }

        public string? Key { get; set; }

        public string? UniqueID { get; set; }

        public string? WebReportsVersion { get; set; }

        public string? DatabaseProvider { get; set; }
    }

    private sealed class ExtensionPackageRequest : MarketplaceRequest
    {
        public string? ExtensionId { get; set; }

        public string? Version { get; set; }
    }
}

public sealed record ExtensionInstallResult(string Message, bool RestartRequired);
