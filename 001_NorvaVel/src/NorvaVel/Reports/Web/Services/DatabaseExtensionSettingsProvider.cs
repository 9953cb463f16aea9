using NorvaVel.Reports.Extensibility;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// Singleton over the scoped settings service: each call reads the stored settings in a scope of
/// its own, with the manifest defaults merged as on the Extensions page.
/// </summary>
public sealed class DatabaseExtensionSettingsProvider : IExtensionSettingsProvider
{
    private readonly IServiceScopeFactory scopeFactory;

    public DatabaseExtensionSettingsProvider(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetSettingsAsync(string moduleId, CancellationToken cancellationToken = default)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var snapshot = await scope.ServiceProvider.GetRequiredService<ExtensionSettingsService>()
            .GetAsync(moduleId, cancellationToken).ConfigureAwait(false);
        return snapshot.Values;
    }
}
