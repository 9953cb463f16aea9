using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Web.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

public sealed class APISettingsOptionsConfiguration(IServiceScopeFactory scopeFactory)
    : DatabaseOptionsConfiguration<APISettingsOptions>(scopeFactory, APISettingsOptions.SECTION_NAME)
{
    /// <summary>The API key is stored encrypted; the options hold it as it was typed.</summary>
    protected override void Configured(APISettingsOptions options, IServiceProvider services) =>
        options.Beltalor_APIKey = ApiSettingsSecretProtector.Unprotect(options.Beltalor_APIKey, services.GetRequiredService<IConfiguration>(), services.GetRequiredService<IAtRestEncryptionService>());
}
