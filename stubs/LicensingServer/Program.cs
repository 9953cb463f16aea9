// Stand-in for the vendor's licensing, registration, entitlement and extension-marketplace server
// (LicensingService:BaseUrl and LicensingService:ExtensionBaseUrl). It refuses every request, always:
// no key, setting or date makes it accept. Registration calls (RegisterWR, UpdateWR,
// CheckForWRRegistration, UpdateWRUsers, UpdateWRTenant, DeactivateWRTenant) get 403 and a text
// without the words the clients look for ("Successful", "PC Already Registered", "Updated User
// Information", "WR Already Registered", "Success"); Extensions/Entitlements gets 401, which the client
// reads as "not authorized by the licensing service"; Extensions/Package and any other path get 403.
// Listens on --urls, else http://127.0.0.1:5101.
var app = WebApplication.CreateBuilder(args).Build();

app.Run(context =>
{
    context.Response.StatusCode = context.Request.Path.ToString().EndsWith("/Entitlements", StringComparison.OrdinalIgnoreCase) ? 401 : 403;
    context.Response.ContentType = "text/plain; charset=utf-8";
    return context.Response.WriteAsync("Refused: the local stand-in licensing server registers, validates and entitles nothing.");
});

app.Run(app.Configuration["urls"] == null ? "http://127.0.0.1:5101" : null);
