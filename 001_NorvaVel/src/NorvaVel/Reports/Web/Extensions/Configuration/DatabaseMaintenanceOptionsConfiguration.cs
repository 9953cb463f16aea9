using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class DatabaseMaintenanceOptionsConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<DatabaseMaintenanceOptions>(scopeFactory, DatabaseMaintenanceOptions.SECTION_NAME);
