using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Web.HostedServices;

/// <summary>
/// Keeps the registration cache current: refreshed at start and every five minutes, so a
/// registration changed through another instance, or an offline key that has passed its date,
/// reaches this instance. A failed refresh keeps the last state.
/// </summary>
public sealed class RegistrationAuthorizationCacheHostedService : BackgroundService
{
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

    private readonly IRegistrationAuthorizationCache registrationAuthorizationCache;
    private readonly ILogger<RegistrationAuthorizationCacheHostedService> logger;

    public RegistrationAuthorizationCacheHostedService(IRegistrationAuthorizationCache registrationAuthorizationCache, ILogger<RegistrationAuthorizationCacheHostedService> logger)
    {
        this.registrationAuthorizationCache = registrationAuthorizationCache;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(RefreshInterval);
        do
        {
            try
            {
                await registrationAuthorizationCache.RefreshAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "The registration state could not be refreshed; the last known state remains in force.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
