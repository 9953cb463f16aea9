/*
 * Sends the settings page's test mail through EmailSender to a MailSink child process and checks
 * the .eml file that the sink writes. xUnit makes a new instance for each test, so each test gets
 * its own temporary folder, three free loopback ports, a certificate and a sink. Dispose kills the
 * sink and deletes the folder. Sender points the token authority at the sink's https port and the
 * Graph base URL at its http port, and trusts the certificate written into the folder. Received
 * then reads the single mail back.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Services;
using Xunit;

namespace NorvaVel.Reports.Tests;

/// <summary>
/// The settings page's test mail (SettingsController.TestEmailProfile: EmailSender.TestSend with its
/// subject and the posted profile) sent to stubs/MailSink, run as a child process on free loopback
/// ports with a temporary folder and a self-signed certificate for its https token endpoint.
/// </summary>
public sealed class EmailTests : IDisposable
{
    private const string Subject = "WebReports - Test Email";
    private readonly string folder = Directory.CreateTempSubdirectory("norvavel-mail-").FullName;
    private readonly int smtpPort = StandIn.FreePort(), httpPort = StandIn.FreePort(), httpsPort = StandIn.FreePort();
    private readonly Process sink;

    public EmailTests()
    {
        // Waits only on the SMTP and https ports. The mail goes into a mail subfolder, and the
        // certificate arguments also write loopback.crt, which Sender then trusts.
        sink = StandIn.Start("MailSink", [smtpPort, httpsPort], ["--urls", $"http://127.0.0.1:{httpPort};https://127.0.0.1:{httpsPort}", "--SmtpPort", smtpPort.ToString(),
            "--MailFolder", Path.Combine(folder, "mail"), .. StandIn.LoopbackCertificate(folder)]);
    }

    public void Dispose()
    {
        StandIn.Stop(sink);
        // Runs after Stop, so the sink is no longer writing into the folder when it is deleted.
        Directory.Delete(folder, true);
    }

    private EmailSender Sender()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Email:GraphAuthority"] = $"https://127.0.0.1:{httpsPort}",
            ["Email:GraphBaseUrl"] = $"http://127.0.0.1:{httpPort}",
            ["Email:GraphTrustedCertificate"] = Path.Combine(folder, "loopback.crt")
        }).Build();
        return new EmailSender(null, NullLogger<EmailSender>.Instance, new GraphEmailDelivery(new GraphEmailTokenProvider(configuration), configuration));
    }

    /// <summary>
    /// Nothing waits here, so the file must already exist when TestSend returns. Assert.Single
    /// fails if there is no file or more than one.
    /// </summary>
    private MimeMessage Received() => MimeMessage.Load(Assert.Single(Directory.GetFiles(Path.Combine(folder, "mail"), "*.eml")));

    [Fact]
    public void TestMailThroughMicrosoftGraphArrivesWithTheProfilesSenderAndSubject()
    {
        var profile = new EmailProfileViewModel { Transport = EmailTransport.MicrosoftGraph, GraphTenantId = "contoso-tenant", GraphClientId = "client-1", GraphClientSecret = "secret", FromEmail = "reports@norvavel.test" };

        // The subject also serves as the body, which the last assertion compares with the trimmed
        // HTML body.
        Assert.True(Sender().TestSend("admin@norvavel.test", Subject, Subject, profile));

        var message = Received();
        Assert.Equal("reports@norvavel.test", message.From.Mailboxes.Single().Address);
        Assert.Equal("admin@norvavel.test", message.To.Mailboxes.Single().Address);
        Assert.Equal(Subject, message.Subject);
        Assert.Equal(Subject, message.HtmlBody.Trim());
    }

    [Fact]
    public void TestMailWithoutAServerGivesTheSettingsPagesError()
    {
        var profile = new EmailProfileViewModel { FromEmail = "reports@norvavel.test" };

        var error = Assert.Throws<EmailDeliveryException>(() => Sender().TestSend("admin@norvavel.test", Subject, Subject, profile));

        Assert.Equal("Email configuration is invalid. Check sender, recipient, and SMTP endpoint.", error.Message);
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "mail")));
    }
}
