using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

/// <summary>
/// Fills an options type from its section of the Configurations table, binding the stored names
/// and string values as configuration keys would be bound. A section that was never stored leaves
/// the options at their defaults. Runs again whenever the reload signal fires.
/// </summary>
public abstract class DatabaseOptionsConfiguration<TOptions> : IConfigureOptions<TOptions> where TOptions : class
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly string sectionName;

    protected DatabaseOptionsConfiguration(IServiceScopeFactory scopeFactory, string sectionName)
    {
        this.scopeFactory = scopeFactory;
        this.sectionName = sectionName;
    }

    public void Configure(TOptions options)
    {
        // The configuration service is scoped (it holds the database context), while options
        // monitors are singletons, so each read gets its own scope.
        using IServiceScope scope = scopeFactory.CreateScope();
        IDictionary<string, string> values = scope.ServiceProvider.GetRequiredService<IConfigurationService>().GetConfiguration(sectionName);
        if (values != null)
            new ConfigurationBuilder().AddInMemoryCollection(values).Build().Bind(options);
        Configured(options, scope.ServiceProvider);
    }

    /// <summary>After binding, in the same scope: for values stored in another form than the options hold.</summary>
    protected virtual void Configured(TOptions options, IServiceProvider services)
    {
    }
}
