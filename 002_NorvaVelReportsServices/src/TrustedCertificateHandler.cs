using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// A handler for requests to a host that may present a self-signed certificate (a local
    /// stand-in's): certificates are validated as usual, and the one in the PEM file named is
    /// accepted as well. No file: the usual validation alone.
    /// </summary>
    public static class TrustedCertificateHandler
    {
        public static HttpClientHandler Create(string certificateFile)
        {
            var handler = new HttpClientHandler();
            if (!string.IsNullOrEmpty(certificateFile))
            {
                var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(certificateFile));
                handler.ServerCertificateCustomValidationCallback = (_, presented, _, errors) => errors == SslPolicyErrors.None || presented?.RawData.AsSpan().SequenceEqual(certificate.RawData) == true;
            }
            return handler;
        }
    }
}
