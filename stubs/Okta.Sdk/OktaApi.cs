// Stand-in for Okta.Sdk (no registry serves it): the requests the SDK stand-ins send to the Okta domain
// (OktaDomain, a web address), which stubs/SignInServer answers from its directory file.
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Okta.Sdk;

internal static class OktaApi
{
    private static readonly HttpClient Client = new(TrustingHandler());

    /// <summary>
    /// Every item of the list at the path (with ?q= when q is given), read when it is enumerated.
    /// Users and applications keep the domain for the requests they send themselves.
    /// </summary>
    public static async IAsyncEnumerable<T> List<T>(string oktaDomain, string path, string q = null)
    {
        foreach (var item in await Client.GetFromJsonAsync<List<T>>(Url(oktaDomain, path) + (q == null ? "" : "?q=" + Uri.EscapeDataString(q)), JsonSerializerOptions.Web))
        {
            (item as User)?.OktaDomain = oktaDomain;
            (item as Application)?.OktaDomain = oktaDomain;
            yield return item;
        }
    }

    public static Task<T> GetAsync<T>(string oktaDomain, string path) =>
        Client.GetFromJsonAsync<T>(Url(oktaDomain, path), JsonSerializerOptions.Web);

    public static Task<HttpResponseMessage> PostAsync(string oktaDomain, string path, object body) =>
        Client.PostAsJsonAsync(Url(oktaDomain, path), body, JsonSerializerOptions.Web);

    private static string Url(string oktaDomain, string path) => oktaDomain.TrimEnd('/') + path;

    /// <summary>
    /// The domain's certificate is validated as usual; a self-signed one (the sign-in stand-in's) is
    /// accepted when it is the one in the PEM file that the environment variable Okta__TrustedCertificate
    /// names, the program's setting Okta:TrustedCertificate given as an environment variable.
    /// </summary>
    private static HttpClientHandler TrustingHandler()
    {
        var handler = new HttpClientHandler();
        var trusted = Environment.GetEnvironmentVariable("Okta__TrustedCertificate");
        if (!string.IsNullOrEmpty(trusted))
        {
            var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(trusted));
            handler.ServerCertificateCustomValidationCallback = (_, presented, _, errors) => errors == SslPolicyErrors.None || presented?.RawData.AsSpan().SequenceEqual(certificate.RawData) == true;
        }
        return handler;
    }
}
