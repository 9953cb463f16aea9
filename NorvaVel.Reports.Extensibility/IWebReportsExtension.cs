using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// Entry point of a customer extension, named by the manifest's entryAssembly and entryType. The
/// host creates it through a public parameterless constructor and calls ConfigureServices once at
/// startup, against the host's own service collection.
/// </summary>
public interface IWebReportsExtension
{
    void ConfigureServices(IServiceCollection services, WebReportsExtensionContext context);
}
