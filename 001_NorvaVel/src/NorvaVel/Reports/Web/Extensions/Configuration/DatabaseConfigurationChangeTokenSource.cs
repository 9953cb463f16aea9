using NorvaVel.Reports.Core.Interfaces;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace NorvaVel.Reports.Web.Extensions.Configuration;

/// <summary>
/// Tells IOptionsMonitor&lt;TOptions&gt; to read the database-backed options again whenever the
/// configuration reload signal fires.
/// </summary>
public sealed class DatabaseConfigurationChangeTokenSource<TOptions>(IConfigurationReloadSignal reloadSignal) : IOptionsChangeTokenSource<TOptions>
{
    public string Name => Options.DefaultName;

    public IChangeToken GetChangeToken() => reloadSignal.GetReloadToken();
}
