/*
 * Keeps the shared extension entitlement snapshot current. On first use it decrypts a cached
 * envelope from the Configurations table, checks it against the registration's company and
 * installation and the stored trust document, and publishes it through the accessor and catalog.
 * RefreshAsync runs that initialization first. Then, when forced or due, it posts an entitlement
 * request to the licensing service, validates the reply, encrypts and round-trip checks it, stages
 * its trust bundle, persists it and publishes it. Failures are logged and the last valid snapshot
 * is kept. An invalid snapshot is replaced by one carrying the error message. Every update in this
 * class goes through Apply, so the accessor and catalog stay in step.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services;

public sealed class ExtensionEntitlementService
{
	/// <summary>
	/// This section and name identify the configuration row holding the encrypted envelope.
	/// InitializeCoreAsync reads that row and SaveAsync writes it.
	/// </summary>
	internal const string ConfigurationSection = "ExtensionLicensing";
	internal const string ConfigurationName = "SignedEntitlementSnapshot";
	private const string EncryptionContextPrefix = "ExtensionEntitlement";
	/// <summary>
	/// The same options are used to deserialize the cache and to serialize it in SaveAsync, so both
	/// sides match property names case-insensitively.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
	private readonly HttpClient httpClient;
	private readonly WebReportsDatabaseContext dbContext;
	private readonly IRegistrationService registrationService;
	private readonly IAtRestEncryptionService encryption;
	private readonly LicensingServiceOptions licensingOptions;
	private readonly ExtensionHostOptions extensionOptions;
	private readonly IConfiguration configuration;
	private readonly IWebHostEnvironment environment;
	private readonly ExtensionEntitlementSnapshotAccessor accessor;
	private readonly ExtensionCatalog catalog;
	private readonly TimeProvider timeProvider;
	private readonly ILogger<ExtensionEntitlementService> logger;
	/// <summary>
	/// This flag is set only after InitializeCoreAsync returns without throwing. A load that throws
	/// leaves it false, so the next call retries the load.
	/// </summary>
	private bool initialized;

	public ExtensionEntitlementService(
		HttpClient httpClient,
		WebReportsDatabaseContext dbContext,
		IRegistrationService registrationService,
		IAtRestEncryptionService encryption,
		IOptions<LicensingServiceOptions> licensingOptions,
		IOptions<ExtensionHostOptions> extensionOptions,
		IConfiguration configuration,
		IWebHostEnvironment environment,
		ExtensionEntitlementSnapshotAccessor accessor,
		ExtensionCatalog catalog,
		TimeProvider timeProvider,
		ILogger<ExtensionEntitlementService> logger)
	{
		this.httpClient = httpClient;
		this.dbContext = dbContext;
		this.registrationService = registrationService;
		this.encryption = encryption;
		this.licensingOptions = licensingOptions.Value;
		this.extensionOptions = extensionOptions.Value;
		this.configuration = configuration;
		this.environment = environment;
		this.accessor = accessor;
		this.catalog = catalog;
		this.timeProvider = timeProvider;
		this.logger = logger;
	}

	/// <summary>
	/// Loads the encrypted entitlement cache once. Load failures do not throw;
	/// the current snapshot is returned instead.
	/// </summary>
	public async Task<ExtensionEntitlementSnapshot> InitializeAsync(CancellationToken cancellationToken = default)
	{
		if (initialized)
			return accessor.Snapshot;

		// The filter lets an OperationCanceledException through only when this caller's token was
		// cancelled. Any other exception is logged, and the snapshot already in the accessor is
		// returned.
		try
		{
			var snapshot = await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
			initialized = true;
			return snapshot;
		}
		catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
		{
			logger.LogWarning(exception, "Extension entitlement metadata could not be loaded; cached extension access remains subject to expiration.");
			return accessor.Snapshot;
		}
	}

	private async Task<ExtensionEntitlementSnapshot> InitializeCoreAsync(CancellationToken cancellationToken)
	{
		var registration = TryGetRegistration();
		// requireOnline is false here, so an offline registration can still use its cached
		// entitlements. With an incomplete identity, the current snapshot is re-applied so the
		// catalog is evaluated against the current time.
		if (!TryGetOnlineIdentity(registration, requireOnline: false, out var companyId, out var installationId))
		{
			Apply(accessor.Snapshot);
			return accessor.Snapshot;
		}

		// If duplicate rows exist, the one with the highest Id is taken.
		var configuration = await dbContext.Configurations
			.AsNoTracking()
			.Where(item => item.Section == ConfigurationSection && item.Name == ConfigurationName)
			.OrderByDescending(item => item.Id)
			.FirstOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);
		if (configuration is null || string.IsNullOrWhiteSpace(configuration.Value))
		{
			Apply(accessor.Snapshot);
			return accessor.Snapshot;
		}

		try
		{
			// The passphrase and context must match the ones SaveAsync used. Legacy-format results
			// are rejected just like failed decryption.
			var decrypted = encryption.Decrypt(
				configuration.Value,
				BuildPassphrase(registration!),
				EncryptionPurpose.ExtensionEntitlement,
				BuildEncryptionContext(companyId, installationId));
			if (!decrypted.Succeeded || decrypted.WasLegacy)
				throw new InvalidOperationException("The authenticated extension entitlement cache could not be decrypted.");

			var envelope = JsonSerializer.Deserialize<ExtensionEntitlementEnvelope>(decrypted.Plaintext!, JsonOptions);
			if (envelope is null)
				throw new InvalidOperationException("The encrypted entitlement cache was empty.");

			var snapshot = Validate(envelope, companyId, installationId);
			if (!snapshot.IsValid)
				throw new InvalidOperationException(snapshot.Message);

			Apply(snapshot);
			return snapshot;
		}
		catch (Exception exception) when (exception is JsonException or InvalidOperationException or CryptographicException or FormatException)
		{
			// Only these four exception types are handled here; any others propagate to
			// InitializeAsync. A snapshot that is still valid in the accessor is kept, and only an
			// invalid one is replaced.
			logger.LogWarning(exception, "The encrypted extension entitlement cache could not be loaded.");
			if (!accessor.Snapshot.IsValid)
			{
				Apply(ExtensionEntitlementSnapshot.Invalid(
					"The encrypted extension entitlement cache could not be loaded: " + exception.GetBaseException().Message));
			}

			return accessor.Snapshot;
		}
	}

	/// <summary>
	/// force skips the IsRefreshDue check. throwOnFailure raises ExtensionMarketplaceException, but
	/// only after the accessor state has been updated.
	/// </summary>
	public async Task<ExtensionEntitlementSnapshot> RefreshAsync(bool force = false, bool throwOnFailure = false, CancellationToken cancellationToken = default)
	{
		var current = await InitializeAsync(cancellationToken).ConfigureAwait(false);
		var now = timeProvider.GetUtcNow();
		if (!force && !current.IsRefreshDue(now))
			return current;

		var registration = TryGetRegistration();
		// requireOnline is true, so an offline registration cannot refresh, even though it can
		// load the cache.
		if (!TryGetOnlineIdentity(registration, requireOnline: true, out var companyId, out var installationId))
		{
			// A valid current snapshot is left in place so access continues until it expires.
			if (!current.IsValid)
			{
				Apply(ExtensionEntitlementSnapshot.Invalid(
					"Online WebReports registration is required to refresh extension access."));
			}

			if (throwOnFailure)
				throw new ExtensionMarketplaceException("Online WebReports registration is required to refresh extension access.");
			return accessor.Snapshot;
		}

		try
		{
			var request = new EntitlementRequest
			{
				CompanyID = companyId,
				Key = registration!.Key,
				UniqueID = installationId,
				WebReportsVersion = typeof(ExtensionEntitlementService).Assembly.GetName().Version?.ToString() ?? "0.0.0.0",
				DatabaseProvider = ExtensionManifestValidator.NormalizeProvider(configuration["DatabaseType"] ?? "MSSQL")
			};

			using var response = await httpClient
				.PostAsJsonAsync(licensingOptions.GetExtensionEndpoint("Entitlements"), request, cancellationToken)
				.ConfigureAwait(false);
			// A 401 response is reported with its own message, before the general status check.
			if (response.StatusCode == HttpStatusCode.Unauthorized)
				throw new ExtensionMarketplaceException("This WebReports installation is not authorized by the licensing service.");

			if (!response.IsSuccessStatusCode)
				throw new ExtensionMarketplaceException($"The extension entitlement service returned HTTP {(int)response.StatusCode}.");

			var envelope = await response.Content
				.ReadFromJsonAsync<ExtensionEntitlementEnvelope>(cancellationToken)
				.ConfigureAwait(false);
			if (envelope is null)
				throw new ExtensionMarketplaceException("The extension entitlement service returned an empty response.");

			var refreshed = Validate(envelope, companyId, installationId);
			if (!refreshed.IsValid)
				throw new ExtensionMarketplaceException(refreshed.Message);

			// The envelope is saved before it is applied. If persisting fails, the catch path runs
			// and the refreshed snapshot is never published.
			await SaveAsync(envelope, registration, companyId, installationId, cancellationToken).ConfigureAwait(false);
			Apply(refreshed);
			logger.LogInformation(
				"Extension entitlements refreshed for company {CompanyId} and installation {InstallationId}; valid through {ExpiresAtUtc}.",
				companyId,
				installationId,
				refreshed.Document?.ExpiresAtUtc);

			return refreshed;
		}
		catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
		{
			logger.LogWarning(
				exception,
				"Extension entitlement refresh failed; the last valid cached snapshot remains in effect until it expires.");

			// This tests the snapshot held when the refresh started, not the accessor's current
			// value.
			if (!current.IsValid)
			{
				Apply(ExtensionEntitlementSnapshot.Invalid(
					"Extension access could not be refreshed: " + exception.GetBaseException().Message));
			}

			if (throwOnFailure)
				throw exception is ExtensionMarketplaceException marketplace ? marketplace : new ExtensionMarketplaceException("Extension access could not be refreshed: " + exception.GetBaseException().Message);
			return accessor.Snapshot;
		}
	}

	public async Task<IReadOnlyList<AvailableExtension>> GetAvailableAsync(
		bool forceRefresh,
		CancellationToken cancellationToken = default)
	{
		// A forced refresh also throws on failure. Otherwise failures fall back to the cached
		// snapshot, and an invalid snapshot or a missing document yields an empty list.
		var snapshot = await RefreshAsync(forceRefresh, throwOnFailure: forceRefresh, cancellationToken).ConfigureAwait(false);
		if (!snapshot.IsValid || snapshot.Document is null)
			return [];

		return snapshot.Document.Catalog
			.Select(item => new AvailableExtension(
				item.Id,
				item.Version,
				item.DisplayName,
				item.Description,
				item.Publisher,
				item.IconUrl,
				item.MinimumHostVersion,
				item.MaximumHostVersionExclusive,
				item.SupportedDatabaseProviders,
				item.PackageSha256,
				item.PackageSignerThumbprint,
				item.PackageSize,
				item.ReleaseNotes))
			.ToArray();
	}

	private ExtensionEntitlementSnapshot Validate(
		ExtensionEntitlementEnvelope envelope,
		string companyId,
		string installationId)
	{
		var now = timeProvider.GetUtcNow();
		// Trust is read from the database and content root. When no trust document exists, the
		// sequence passed on is 0.
		var trust = ExtensionMetadataStore.LoadTrust(dbContext, environment.ContentRootPath, extensionOptions, now);
		return ExtensionEntitlementSnapshot.FromMarketplaceEnvelope(
			envelope,
			companyId,
			installationId,
			now,
			trust.Document?.Sequence ?? 0);
	}

	private async Task SaveAsync(
		ExtensionEntitlementEnvelope envelope,
		Core.Models.RegistrationViewModel registration,
		string companyId,
		string installationId,
		CancellationToken cancellationToken)
	{
		var plaintext = JsonSerializer.Serialize(envelope, JsonOptions);
		// The value is decrypted again right after encryption, and the result must equal the
		// original JSON ordinally before anything is written.
		var protectedValue = encryption.Encrypt(
			plaintext,
			BuildPassphrase(registration),
			EncryptionPurpose.ExtensionEntitlement,
			BuildEncryptionContext(companyId, installationId));
		var decrypted = encryption.Decrypt(
			protectedValue,
			BuildPassphrase(registration),
			EncryptionPurpose.ExtensionEntitlement,
			BuildEncryptionContext(companyId, installationId));
		if (!decrypted.Succeeded || decrypted.WasLegacy || !string.Equals(decrypted.Plaintext, plaintext, StringComparison.Ordinal))
			throw new InvalidOperationException("At-rest verification failed for the extension entitlement cache.");

		// This is checked before any change is made to the database context.
		if (envelope.TrustBundle is null)
			throw new InvalidOperationException("The licensing service did not provide a marketplace trust bundle.");

		// The trust bundle is staged on the same context, before the SaveChangesAsync call below.
		ExtensionMetadataStore.Stage(
			dbContext,
			"SignedMarketplaceTrustSnapshot",
			JsonSerializer.Serialize(envelope.TrustBundle, JsonOptions));

		// The query is tracked, unlike the read in InitializeCoreAsync. Assigning Value to an
		// existing row is then saved as an update.
		var configuration = await dbContext.Configurations
			.Where(item => item.Section == ConfigurationSection && item.Name == ConfigurationName)
			.OrderByDescending(item => item.Id)
			.FirstOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);
		if (configuration is null)
		{
			configuration = new Database.Entities.Configuration
			{
				Section = ConfigurationSection,
				Name = ConfigurationName,
				Value = protectedValue
			};
			dbContext.Configurations.Add(configuration);
		}
		else
		{
			configuration.Value = protectedValue;
		}

		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	private void Apply(ExtensionEntitlementSnapshot snapshot)
	{
		accessor.Update(snapshot);
		// The catalog receives the accessor's snapshot after Update, rather than the argument
		// itself.
		catalog.ApplyEntitlements(accessor.Snapshot, timeProvider.GetUtcNow());
	}

	/// <summary>
	/// Any exception becomes null, which TryGetOnlineIdentity treats as unregistered.
	/// </summary>
	private Core.Models.RegistrationViewModel? TryGetRegistration()
	{
		try
		{
			return registrationService.GetRegistration();
		}
		catch (Exception exception)
		{
			logger.LogWarning(exception, "WebReports registration could not be read while loading extension access.");
			return null;
		}
	}

	private static bool TryGetOnlineIdentity(
		Core.Models.RegistrationViewModel? registration,
		bool requireOnline,
		out string companyId,
		out string installationId)
	{
		// Both out values are set even when the method returns false. For example, CompanyId 42
		// and UniqueID " abc " give "42" and "abc".
		companyId = registration?.CompanyId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
		installationId = registration?.UniqueID?.Trim() ?? string.Empty;
		// All four checks must pass. The offline check applies only when requireOnline is true.
		return registration?.IsRegistered == true
			&& (!requireOnline || !registration.IsOffline)
			&& !string.IsNullOrWhiteSpace(companyId)
			&& !string.IsNullOrWhiteSpace(registration.Key)
			&& !string.IsNullOrWhiteSpace(installationId);
	}

	/// <summary>
	/// The key is followed by the company id. For example, Key "K1" and CompanyId 42 give "K142",
	/// and a null key contributes an empty string.
	/// </summary>
	private static string BuildPassphrase(Core.Models.RegistrationViewModel registration)
		=> (registration.Key ?? string.Empty) + registration.CompanyId?.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// For example, company "42" and installation "abc" give "ExtensionEntitlement|42|abc".
	/// </summary>
	private static string BuildEncryptionContext(string companyId, string installationId)
		=> $"{EncryptionContextPrefix}|{companyId}|{installationId}";

	/// <summary>
	/// PostAsJsonAsync serializes this with its default web options, so these property names are
	/// sent in camelCase.
	/// </summary>
	private sealed class EntitlementRequest
	{
		public string CompanyID { get; set; } = string.Empty;
		public string Key { get; set; } = string.Empty;
		public string UniqueID { get; set; } = string.Empty;
		public string WebReportsVersion { get; set; } = string.Empty;
		public string DatabaseProvider { get; set; } = string.Empty;
	}
}
