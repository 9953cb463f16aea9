using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class LoggingCleanUpOptionsConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<LoggingCleanUpOptions>(scopeFactory, LoggingCleanUpOptions.SECTION_NAME);
