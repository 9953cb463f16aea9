/*
 * Sends a MailMessage through the Microsoft Graph sendMail endpoint. A bearer token comes from
 * GraphEmailTokenProvider for the profile. The message's subject, body, sender and recipient lists
 * are mapped into Graph's JSON message shape, and the request is posted under the sender's
 * mailbox. A failed HTTP status becomes an EmailDeliveryException. On success the Graph request id
 * is returned when the response carries one, and SafeRequestId trims it for logging.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Configuration;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Microsoft Graph delivery: POST {Email:GraphBaseUrl}/v1.0/users/{sender}/sendMail with an
    /// app-only token of the profile (GraphEmailTokenProvider). The base URL defaults to
    /// https://graph.microsoft.com.
    /// </summary>
    public class GraphEmailDelivery : IGraphEmailDelivery
    {
        /// <summary>
        /// One client per instance, shared by every send; it has no base address, so each request
        /// carries its full URL.
        /// </summary>
        private readonly HttpClient client = new HttpClient();
        private readonly GraphEmailTokenProvider tokenProvider;
        private readonly string baseUrl;

        public GraphEmailDelivery(GraphEmailTokenProvider tokenProvider, IConfiguration configuration)
        {
            this.tokenProvider = tokenProvider;
            baseUrl = BaseUrl(configuration);
        }

        /// <summary>
        /// The trailing slash is cut so "{baseUrl}/v1.0" never doubles it; GraphEmailTokenProvider
        /// builds its scope from this same value.
        /// </summary>
        internal static string BaseUrl(IConfiguration configuration) => (configuration["Email:GraphBaseUrl"] ?? "https://graph.microsoft.com").TrimEnd('/');

        public async Task<GraphEmailDeliveryResult> SendAsync(EmailProfileViewModel profile, MailMessage message, CancellationToken cancellationToken = default)
        {
            // The token is fetched before anything else, so a token failure leaves as the
            // provider's EmailDeliveryException before a mail request is built.
            var token = await tokenProvider.GetTokenAsync(profile, cancellationToken);
            var body = new JsonObject
            {
                ["message"] = new JsonObject
                {
                    ["subject"] = message.Subject,
                    ["body"] = new JsonObject { ["contentType"] = message.IsBodyHtml ? "HTML" : "Text", ["content"] = message.Body },
                    ["from"] = Recipient(message.From),
                    ["toRecipients"] = Recipients(message.To),
                    ["ccRecipients"] = Recipients(message.CC),
                    ["bccRecipients"] = Recipients(message.Bcc)
                }
            };
            // The sender's address is escaped as one path segment, so the mail goes out from the
            // mailbox named in From.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v1.0/users/{Uri.EscapeDataString(message.From.Address)}/sendMail") { Content = JsonContent.Create(body) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await client.SendAsync(request, cancellationToken);
            // Only the status code is reported; the response body is never read.
            if (!response.IsSuccessStatusCode)
                throw new EmailDeliveryException($"Microsoft Graph sendMail failed (HTTP {(int)response.StatusCode}). Check the sender mailbox and the application's Mail.Send permission.");
            // The first value of Graph's request-id header, or null when the header is absent.
            return new GraphEmailDeliveryResult(response.Headers.TryGetValues("request-id", out var ids) ? ids.FirstOrDefault() : null);
        }

        private static JsonObject Recipient(MailAddress address) => new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = address.Address, ["name"] = address.DisplayName } };

        /// <summary>
        /// An empty collection gives an empty array rather than a missing field.
        /// </summary>
        private static JsonArray Recipients(MailAddressCollection addresses) => new JsonArray(addresses.Select(a => (JsonNode)Recipient(a)).ToArray());

        /// <summary>
        /// Letters, digits and dashes of the id, at most 64, so a response header cannot forge or
        /// split a log line; "unknown" when none is left.
        /// </summary>
        public static string SafeRequestId(string requestId)
        {
            var safe = new string((requestId ?? string.Empty).Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').Take(64).ToArray());
            return safe.Length == 0 ? "unknown" : safe;
        }
    }
}
