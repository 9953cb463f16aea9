using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class IFRAMEConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<IFRAMEConfigurationOptions>(scopeFactory, IFRAMEConfigurationOptions.SECTION_NAME);
