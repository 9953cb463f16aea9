using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Identity.Client;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// App-only Microsoft Graph tokens (client credentials, scope "{Email:GraphBaseUrl}/.default")
    /// from the profile's tenant, client id and secret at {Email:GraphAuthority}/{tenant}, default
    /// https://login.microsoftonline.com. MSAL takes only https authorities: Email:GraphTrustedCertificate
    /// may name a PEM certificate that is accepted as the token host's own (a local host with a
    /// self-signed certificate); every other certificate is validated as usual.
    /// </summary>
    public class GraphEmailTokenProvider
    {
        private const string DefaultAuthority = "https://login.microsoftonline.com";
        private readonly ConcurrentDictionary<(string TenantId, string ClientId, string Secret), IConfidentialClientApplication> applications = new();
        private readonly IMsalHttpClientFactory httpClientFactory;
        private readonly string authority;
        private readonly string scope;

        public GraphEmailTokenProvider(IConfiguration configuration)
        {
            authority = (configuration["Email:GraphAuthority"] ?? DefaultAuthority).TrimEnd('/');
            scope = GraphEmailDelivery.BaseUrl(configuration) + "/.default";
            httpClientFactory = new HttpClientFactory(new HttpClient(TrustedCertificateHandler.Create(configuration["Email:GraphTrustedCertificate"])));
        }

        public async Task<string> GetTokenAsync(EmailProfileViewModel profile, CancellationToken cancellationToken)
        {
            var application = applications.GetOrAdd((profile.GraphTenantId, profile.GraphClientId, profile.GraphClientSecret), key => ConfidentialClientApplicationBuilder.Create(key.ClientId)
                .WithClientSecret(key.Secret)
                .WithAuthority(authority + "/" + key.TenantId)
                .WithInstanceDiscovery(authority == DefaultAuthority)
                .WithHttpClientFactory(httpClientFactory)
                .Build());
            try
            {
                return (await application.AcquireTokenForClient([scope]).ExecuteAsync(cancellationToken)).AccessToken;
            }
            catch (MsalException ex)
            {
                throw new EmailDeliveryException($"Microsoft Graph token request failed ({ex.ErrorCode}). Check the tenant ID, client ID, and client secret.");
            }
        }

        private sealed class HttpClientFactory(HttpClient client) : IMsalHttpClientFactory
        {
            public HttpClient GetHttpClient() => client;
        }
    }
}
