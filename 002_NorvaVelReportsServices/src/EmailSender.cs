/*
 * Sends one HTML email to one recipient, and the profile's Transport decides whether it goes
 * through Microsoft Graph or SMTP. Send loads the saved profile and reports any failure as false.
 * TestSend uses a profile passed in by the caller and rethrows failures as EmailDeliveryException,
 * with a message taken from SafeFailure. Both call Deliver, which builds the message, sends it and
 * logs one line with the profile id, transport, recipient and SMTP endpoint. The SMTP step is a
 * delegate that the internal constructor can replace.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;

namespace NorvaVel.Reports.Services
{
    public class EmailSender : IEmailSender
    {
        private readonly IEmailProfileService emailProfileService;
        private readonly ILogger<EmailSender> logger;
        private readonly IGraphEmailDelivery graph;
        /// <summary>
        /// The public constructor sets this to SendSmtp; the internal constructor accepts any other
        /// delivery action.
        /// </summary>
        private readonly Action<EmailProfileViewModel, MailMessage> sendSmtp;

        public EmailSender(IEmailProfileService emailProfileService, ILogger<EmailSender> logger, IGraphEmailDelivery graph)
            : this(emailProfileService, logger, graph, SendSmtp) { }

        internal EmailSender(IEmailProfileService emailProfileService, ILogger<EmailSender> logger, IGraphEmailDelivery graph, Action<EmailProfileViewModel, MailMessage> sendSmtp)
        {
            this.emailProfileService = emailProfileService;
            this.logger = logger;
            this.graph = graph;
            this.sendSmtp = sendSmtp;
        }

        public bool Send(string to, string subject, string content)
        {
            EmailProfileViewModel profile = null;
            try
            {
                // Loading is inside the try, so decryption errors also become false. The profile
                // is still null then, and the log shows an empty profile id.
                profile = emailProfileService.GetEmailProfile();
                return Deliver(to, subject, content, profile);
            }
            catch (Exception ex)
            {
                LogFailure(profile, to, ex);
                return false;
            }
        }

        public bool TestSend(string to, string subject, string content, EmailProfileViewModel emailProfile)
        {
            try { return Deliver(to, subject, content, emailProfile); }
            catch (Exception ex)
            {
                LogFailure(emailProfile, to, ex);
                // The caller gets only the message built by SafeFailure, never the raw exception
                // text.
                throw new EmailDeliveryException(SafeFailure(ex));
            }
        }

        private bool Deliver(string to, string subject, string content, EmailProfileViewModel profile)
        {
            if (profile == null) throw new EmailDeliveryException("Email profile is missing for WebReports.");
            // MailAddress throws for a malformed sender or recipient, and SafeFailure maps that
            // case. The message is disposed when Deliver returns.
            using var message = new MailMessage
            {
                From = new MailAddress(profile.FromEmail),
                IsBodyHtml = true,
                SubjectEncoding = Encoding.UTF8,
                BodyEncoding = Encoding.UTF8,
                Subject = subject,
                Body = content
            };
            message.To.Add(new MailAddress(to));
            string result;
            if (profile.Transport == EmailTransport.MicrosoftGraph)
            {
                // Blocks synchronously on the Graph send, with no cancellation; the request id is
                // passed through GraphEmailDelivery.SafeRequestId before it is logged.
                var sent = graph.SendAsync(profile, message, CancellationToken.None).GetAwaiter().GetResult();
                result = "accepted for delivery; HTTP 202; Request ID=" + GraphEmailDelivery.SafeRequestId(sent.RequestId);
            }
            else
            {
                sendSmtp(profile, message);
                result = "accepted by SMTP server";
            }
            this.logger.LogApplication("Email delivery | " + Metadata(profile, to) + " | " + result, "WebReports");
            return true;
        }

        internal static SmtpClient CreateSmtpClient(EmailProfileViewModel profile)
        {
            // If any setting throws, for example a non-numeric or out-of-range port, the client is
            // disposed and the exception rethrown; otherwise the caller owns it.
            var client = new SmtpClient();
            try
            {
                client.Host = profile.SmtpServer;
                client.EnableSsl = profile.EnableSSL;
                // An empty port leaves SmtpClient's default port. Text such as "abc" makes
                // Convert.ToInt32 throw FormatException, which is reported as a port format
                // problem.
                if (!string.IsNullOrEmpty(profile.Port)) client.Port = Convert.ToInt32(profile.Port);
                client.Credentials = new NetworkCredential(profile.SmtpLogin, profile.SmtpPassword);
                return client;
            }
            catch { client.Dispose(); throw; }
        }

        private static void SendSmtp(EmailProfileViewModel profile, MailMessage message)
        {
            using var client = CreateSmtpClient(profile);
            client.Send(message);
        }

        private void LogFailure(EmailProfileViewModel profile, string to, Exception ex)
        {
            logger.LogApplication("Email delivery failed | " + Metadata(profile, to) + " | " + SafeFailure(ex), "WebReports", "Error");
        }

        /// <summary>
        /// Only EmailDeliveryException passes its own message through; every other case gets fixed
        /// text, and the SMTP case includes just the status code.
        /// </summary>
        private static string SafeFailure(Exception ex) => ex switch
        {
            EmailDeliveryException delivery => delivery.Message,
            SmtpException smtp => $"SMTP send failed (status {smtp.StatusCode}). Check the server, port, SSL, credentials, and recipient.",
            FormatException => "Email address or SMTP port format is invalid. Check sender, recipient, and port.",
            ArgumentException => "Email configuration is invalid. Check sender, recipient, and SMTP endpoint.",
            _ => "Email delivery failed. Check the saved profile, encryption configuration, and mail-service connectivity."
        };

        private static string Metadata(EmailProfileViewModel profile, string to)
        {
            // A null profile is logged as Smtp with no endpoint, because the endpoint part also
            // needs a non-null profile.
            var transport = profile?.Transport == EmailTransport.MicrosoftGraph ? nameof(EmailTransport.MicrosoftGraph) : nameof(EmailTransport.Smtp);
            // An empty port is shown as 25; a profile with Port "587" and EnableSSL true logs ";
            // SMTP=host:587; SSL=True".
            var endpoint = transport == nameof(EmailTransport.Smtp) && profile != null
                ? $"; SMTP={Clean(profile.SmtpServer)}:{Clean(string.IsNullOrEmpty(profile.Port) ? "25" : profile.Port)}; SSL={profile.EnableSSL}"
                : string.Empty;
            return $"Profile={profile?.Id}; Transport={transport}; Recipient={Clean(to)}{endpoint}";
        }

        /// <summary>
        /// Replaces CR and LF with spaces so that a value can't split the log record over several
        /// lines.
        /// </summary>
        private static string Clean(string value) => (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
    }
}
