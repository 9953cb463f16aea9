using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

/// <summary>
/// One token per change: NotifyChanged swaps in a fresh token before firing the old one, so a
/// listener that re-registers while being notified waits for the next change.
/// </summary>
public sealed class ConfigurationReloadSignal : IConfigurationReloadSignal
{
    private ConfigurationReloadToken token = new();

    public IChangeToken GetReloadToken() => Volatile.Read(ref token);

    public void NotifyChanged() => Interlocked.Exchange(ref token, new ConfigurationReloadToken()).OnReload();
}
