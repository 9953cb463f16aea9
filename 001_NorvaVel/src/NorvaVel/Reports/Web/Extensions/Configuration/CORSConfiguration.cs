using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class CORSConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<CORSConfigurationOptions>(scopeFactory, CORSConfigurationOptions.SECTION_NAME);
