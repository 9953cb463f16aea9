using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class APISettingsOptionsConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<APISettingsOptions>(scopeFactory, APISettingsOptions.SECTION_NAME);
