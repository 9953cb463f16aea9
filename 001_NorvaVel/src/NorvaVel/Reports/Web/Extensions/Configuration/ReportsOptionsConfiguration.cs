using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class ReportsOptionsConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<ReportsConfigurationOptions>(scopeFactory, ReportsConfigurationOptions.SECTION_NAME);
