/*
 * Loads a customer extension package in its own assembly load context. Assemblies already loaded
 * by the host, and the extension contract assembly, resolve to the host's copies so that contract
 * types match across the boundary. Remaining managed and native dependencies resolve from the
 * package's dependency metadata.
 */
using System.Reflection;
using System.Runtime.Loader;
using NorvaVel.Reports.Extensibility;

namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

/// <summary>
/// Isolate package assemblies while sharing the host-owned extension contract.
/// </summary>
internal sealed class ExtensionLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver resolver;
    private readonly string contractAssemblyName = typeof(IWebReportsExtension).Assembly.GetName().Name!;

    public ExtensionLoadContext(string entryAssemblyPath)
        : base($"WebReportsExtension:{entryAssemblyPath}")
    {
        resolver = new AssemblyDependencyResolver(entryAssemblyPath);
    }
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Any assembly already in the default context wins by simple name, ignoring case, so
        // packages cannot load their own copy of a host dependency.
        Assembly? hostAssembly = AssemblyLoadContext.Default.Assemblies.FirstOrDefault(
            candidate => string.Equals(
                candidate.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase));
        if (hostAssembly != null)
            return hostAssembly;

        if (string.Equals(assemblyName.Name, contractAssemblyName, StringComparison.OrdinalIgnoreCase))
            return typeof(IWebReportsExtension).Assembly;

        string? path = resolver.ResolveAssemblyToPath(assemblyName);
        // Returning null defers resolution to the default context.
        return path == null ? null : LoadFromAssemblyPath(path);
    }
    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        string? path = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // IntPtr.Zero lets the runtime fall back to default native library probing.
        return path == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }
}
