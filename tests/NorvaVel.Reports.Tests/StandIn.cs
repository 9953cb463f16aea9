using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using MimeKit;

namespace NorvaVel.Reports.Tests;

/// <summary>The stand-ins of stubs/ (built beside the tests) run as child processes on free loopback ports.</summary>
internal static class StandIn
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// stubs/<paramref name="name"/> as a child process with its log at Warning, waiting up to 30
    /// seconds for each of the ports to take connections.
    /// </summary>
    public static Process Start(string name, int[] waitFor, params string[] arguments)
    {
        var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "NorvaVel.Reports.Tests"), Path.Combine("stubs", name)), name + ".dll");
        var info = new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--Logging:LogLevel:Default", "Warning" } };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        var process = Process.Start(info);
        foreach (var port in waitFor)
            for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
            {
                try { using var probe = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
            }
        return process;
    }

    public static void Stop(Process process)
    {
        process.Kill(true);
        process.WaitForExit();
    }

    /// <summary>
    /// A self-signed certificate for 127.0.0.1 written into the folder as loopback.crt and loopback.key
    /// (PEM), as the start script makes one; the Kestrel arguments that serve https with it.
    /// </summary>
    public static string[] LoopbackCertificate(string folder)
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(folder, "loopback.crt"), certificate.ExportCertificatePem());
        File.WriteAllText(Path.Combine(folder, "loopback.key"), key.ExportPkcs8PrivateKeyPem());
        return ["--Kestrel:Certificates:Default:Path", Path.Combine(folder, "loopback.crt"), "--Kestrel:Certificates:Default:KeyPath", Path.Combine(folder, "loopback.key")];
    }
}

/// <summary>
/// stubs/SignInServer as a child process on free loopback ports, http and https, answering from a
/// directory file of its own. Its https certificate is one for the whole test run: the hosts and the
/// Okta SDK stand-ins trust it through the environment's Okta__TrustedCertificate, set before the
/// first server starts.
/// </summary>
public sealed class SignInServer : IDisposable
{
    private static readonly Lazy<string[]> Certificate = new(() =>
    {
        var folder = Directory.CreateTempSubdirectory("norvavel-signin-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
        var kestrel = StandIn.LoopbackCertificate(folder);
        Environment.SetEnvironmentVariable("Okta__TrustedCertificate", kestrel[1]);
        return kestrel;
    });
    private readonly Process server;

    public SignInServer(string directory)
    {
        File.WriteAllText(DirectoryFile, directory);
        int http = StandIn.FreePort(), https = StandIn.FreePort();
        HttpUrl = $"http://127.0.0.1:{http}";
        HttpsUrl = $"https://127.0.0.1:{https}";
        server = StandIn.Start("SignInServer", [http, https], ["--urls", $"{HttpUrl};{HttpsUrl}", "--Directory", DirectoryFile, .. Certificate.Value]);
    }

    public string DirectoryFile { get; } = Path.GetTempFileName();

    public string HttpUrl { get; }

    public string HttpsUrl { get; }

    /// <summary>
    /// Signs the user in on the sign-in form that the program's challenge redirected to, and hands the
    /// answer back to the program as a browser does: follows its redirect, or posts its form (form_post).
    /// The program's response.
    /// </summary>
    public static async Task<HttpResponseMessage> SignInAsync(HttpClient program, HttpResponseMessage challenge, string user, string password)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var answer = await browser.PostAsync(challenge.Headers.Location, new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = user, ["Password"] = password }));
        if (answer.Headers.Location != null)
            return await program.GetAsync(answer.Headers.Location);
        var page = await answer.Content.ReadAsStringAsync();
        var fields = Regex.Matches(page, "name=\"([^\"]*)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        return await program.PostAsync(WebUtility.HtmlDecode(Regex.Match(page, "action=\"([^\"]*)\"").Groups[1].Value), new FormUrlEncodedContent(fields));
    }

    public void Dispose()
    {
        StandIn.Stop(server);
        File.Delete(DirectoryFile);
    }
}

/// <summary>stubs/MailSink as a child process on free loopback ports, writing into a temporary folder.</summary>
public sealed class MailSink : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("norvavel-mail-").FullName;
    private readonly Process sink;

    public MailSink()
    {
        sink = StandIn.Start("MailSink", [SmtpPort], "--urls", $"http://127.0.0.1:{StandIn.FreePort()}", "--SmtpPort", SmtpPort.ToString(), "--MailFolder", folder);
    }

    public int SmtpPort { get; } = StandIn.FreePort();

    /// <summary>The first mail to the address, waiting for it up to the timeout (30 seconds); null when none came.</summary>
    public async Task<MimeMessage> ReceivedAsync(string to, TimeSpan? timeout = null)
    {
        for (var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30)); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            foreach (var file in Directory.GetFiles(folder, "*.eml"))
            {
                var message = MimeMessage.Load(file);
                if (message.To.Mailboxes.Any(m => m.Address == to))
                    return message;
            }
        }
        return null;
    }

    /// <summary>The mails received once there are the count of them, or whatever came in 30 seconds.</summary>
    public async Task<List<MimeMessage>> WaitForAsync(int count)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); Directory.GetFiles(folder, "*.eml").Length < count && DateTime.UtcNow < deadline;)
            await Task.Delay(200);
        return Directory.GetFiles(folder, "*.eml").Select(file => MimeMessage.Load(file)).ToList();
    }

    public void Dispose()
    {
        StandIn.Stop(sink);
        Directory.Delete(folder, true);
    }
}
