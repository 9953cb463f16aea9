/*
 * Runs an extension's SQL template against the WebReports Connection Profile mapped to one of the
 * extension's declared connections, and returns the rows in a simple form. QueryAsync first checks
 * the catalog: the extension must be Active, must have declared the connection, and must allow
 * background use when the request is a background one. ResolveConnectionProfileAsync then reads
 * the extension's stored JSON map from binding name to profile id and turns that id into a profile
 * name. The request's MaxRows is checked, the template is rendered, and the SQL goes to the shared
 * query service. ToResult then cuts the returned table down to MaxRows.
 */
using NorvaVel.Reports.Extensibility;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Text.Json;
using WebDb = NorvaVel.Reports.Database;

namespace NorvaVel.Reports.Web.Services;

public sealed class ExtensionConnectionQueryService : IExtensionConnectionQueryService
{
    private readonly Core.Interfaces.IQueryService queryService;
    private readonly WebDb.WebReportsDatabaseContext dbContext;
    private readonly ExtensionCatalog catalog;
    private readonly ExtensionHostOptions options;
    private readonly ILogger<ExtensionConnectionQueryService> logger;

    public ExtensionConnectionQueryService(
        Core.Interfaces.IQueryService queryService,
        WebDb.WebReportsDatabaseContext dbContext,
        ExtensionCatalog catalog,
        IOptions<ExtensionHostOptions> options,
        ILogger<ExtensionConnectionQueryService> logger)
    {
        this.queryService = queryService;
        this.dbContext = dbContext;
        this.catalog = catalog;
        this.options = options.Value;
        this.logger = logger;
    }

    public async Task<ExtensionQueryResult> QueryAsync(ExtensionQueryRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This check runs before any catalog or database work. The one at the end of the method is
        // the only other check, because SendQuery takes no token.
        cancellationToken.ThrowIfCancellationRequested();

        if (!catalog.TryGet(request.ModuleId, out ExtensionDescriptorSnapshot? descriptor) ||
            descriptor.Status != ExtensionLoadStatus.Active || descriptor.Manifest is null)
        {
            throw new UnauthorizedAccessException($"Extension '{request.ModuleId}' is not active.");
        }

        // Connection names are compared without regard to case, and the first declared match is
        // used.
        if (descriptor.Manifest.Connections.FirstOrDefault(item => string.Equals(item.Name, request.ConnectionName, StringComparison.OrdinalIgnoreCase)) is not { } connectionRequirement)
        {
            throw new UnauthorizedAccessException($"Extension '{request.ModuleId}' did not declare connection '{request.ConnectionName}'.");
        }

        if (request.IsBackgroundRequest && !connectionRequirement.AllowBackgroundUse)
        {
            throw new UnauthorizedAccessException($"Connection '{request.ConnectionName}' is not approved for background use.");
        }

        // The profile is resolved before MaxRows is checked, so an unmapped connection is reported
        // before a bad row limit.
        string profileName = await ResolveConnectionProfileAsync(request.ModuleId, request.ConnectionName, cancellationToken).ConfigureAwait(false);
        // A configured maximum of zero or less becomes 1. For example, with QueryMaximumRows = 0,
        // only MaxRows = 1 is accepted.
        int effectiveMaximum = Math.Max(1, options.QueryMaximumRows);
        if (request.MaxRows < 1 || request.MaxRows > effectiveMaximum)
        {
            throw new ArgumentOutOfRangeException(nameof(request.MaxRows), $"MaxRows must be from 1 through {effectiveMaximum}.");
        }

        string renderedSql = ExtensionSqlSafety.RenderReadOnlyTemplate(request.SqlTemplate, request.Parameters);
        logger.LogInformation(
            "Executing extension Connection Profile query. Module={ModuleId}, Binding={Binding}, Profile={Profile}, MaxRows={MaxRows}, Background={Background}.",
            request.ModuleId,
            request.ConnectionName,
            profileName,
            request.MaxRows,
            request.IsBackgroundRequest);

        // The call is synchronous and returns the whole DataTable, which is trimmed afterwards in
        // ToResult. The query text is passed with redaction on and no user id.
        var table = queryService.SendQuery(
            profileName,
            renderedSql,
            redactQuery: true,
            userID: null,
            optionalMessage: $"Extension {request.ModuleId} ({request.ConnectionName}) | ",
            throwOnError: true);

        cancellationToken.ThrowIfCancellationRequested();
        return ToResult(table, request.MaxRows);
    }

    private async Task<string> ResolveConnectionProfileAsync(string moduleId, string bindingName, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if more than one configuration row has this ExtensionId.
        // When there is none it yields null, which leads to the "not mapped" error below.
        string? mappingJson = await dbContext.ExtensionConfigurations.AsNoTracking()
            .Where(configuration => configuration.ExtensionId == moduleId)
            .Select(configuration => configuration.ConnectionsJson)
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        Dictionary<string, int>? mappings;
        try
        {
            // Blank JSON counts as having no mappings, not as an error.
            mappings = string.IsNullOrWhiteSpace(mappingJson)
                ? null
                : JsonSerializer.Deserialize<Dictionary<string, int>>(mappingJson);
        }
        catch (JsonException exception)
        {
            logger.LogError(exception, "Extension connection mappings are invalid. Module={ModuleId}.", moduleId);
            throw new InvalidOperationException($"Extension '{moduleId}' has invalid Connection Profile mappings.", exception);
        }

        // The null-conditional covers the whole chain, and an unmatched key yields a default pair
        // whose Value is 0. For example, {"Main":5} with binding "main" gives 5, while binding
        // "other" gives 0 and throws.
        int profileId = mappings?.FirstOrDefault(item => string.Equals(item.Key, bindingName, StringComparison.OrdinalIgnoreCase)).Value ?? 0;
        if (profileId <= 0)
        {
            throw new InvalidOperationException($"Extension connection '{moduleId}:{bindingName}' is not mapped to a WebReports Connection Profile.");
        }

        string? profileName = await dbContext.ConnectionProfiles.AsNoTracking()
            .Where(profile => profile.ConnectionProfileId == profileId)
            .Select(profile => profile.ProfileName)
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // This also catches a profile that exists but has a blank name.
        if (string.IsNullOrWhiteSpace(profileName))
        {
            throw new InvalidOperationException($"Extension connection '{moduleId}:{bindingName}' references a Connection Profile that no longer exists.");
        }

        return profileName;
    }

    /// <summary>
    /// Each row becomes a dictionary keyed by column name without regard to case, with DBNull
    /// turned into null. For example, with 120 rows and a maximum of 100, 100 rows are kept and
    /// WasTruncated is true. With exactly 100 rows, WasTruncated is false.
    /// </summary>
    internal static ExtensionQueryResult ToResult(System.Data.DataTable table, int maximumRows)
    {
        string[] columns = table.Columns.Cast<System.Data.DataColumn>().Select(column => column.ColumnName).ToArray();
        IReadOnlyDictionary<string, object?>[] rows = table.Rows.Cast<System.Data.DataRow>()
            .Take(maximumRows)
            .Select(row => columns.ToDictionary(
                column => column,
                column => row[column] == DBNull.Value ? null : row[column],
                StringComparer.OrdinalIgnoreCase))
            .ToArray();

        return new ExtensionQueryResult
        {
            Columns = columns,
            Rows = rows,
            WasTruncated = table.Rows.Count > maximumRows
        };
    }
}
