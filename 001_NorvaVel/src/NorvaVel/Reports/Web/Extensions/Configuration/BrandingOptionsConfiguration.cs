using NorvaVel.Reports.Web.Models;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class BrandingOptionsConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<BrandingOptions>(scopeFactory, BrandingOptions.SECTION_NAME);
