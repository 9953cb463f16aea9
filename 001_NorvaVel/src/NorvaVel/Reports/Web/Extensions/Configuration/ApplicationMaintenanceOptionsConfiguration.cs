using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class ApplicationMaintenanceOptionsConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<ApplicationMaintenanceOptions>(scopeFactory, ApplicationMaintenanceOptions.SECTION_NAME);
