namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

/// <summary>
/// Serves the static assets shipped in each configured extension package.
/// </summary>
public static class ExtensionStaticAssets
{
    /// <summary>
    /// Maps <c>/extensions/{id}/assets/**</c> to each loaded extension's package
    /// <c>assets/</c> folder when present. Startup runs this after schema activation, so Active
    /// modules are included; UseWebReportsExtensionAuthorization, placed before it, answers 404
    /// for modules that are not Active.
    /// </summary>
    /// <param name="app">The application pipeline.</param>
    public static void UseWebReportsExtensionAssets(this IApplicationBuilder app)
    {
        var catalog = app.ApplicationServices.GetRequiredService<ExtensionCatalog>();
        // Only modules that have an assets folder get a mapping; each one is its own middleware,
        // scoped under the module id.
        foreach (var descriptor in catalog.LoadedDescriptors)
        {
            var assetsPath = Path.Combine(descriptor.PackageRoot, "assets");
            if (!Directory.Exists(assetsPath))
                continue;

            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(assetsPath),
                RequestPath = new PathString($"/extensions/{descriptor.Id}/assets"),
                OnPrepareResponse = context =>
                {
                    // nosniff stops browsers from running module files under a MIME type they
                    // guessed; the five-minute private cache keeps shared proxies from storing
                    // them.
                    context.Context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                    context.Context.Response.Headers["Cache-Control"] = "private,max-age=300";
                }
            });
        }
    }
}
