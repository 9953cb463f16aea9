using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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
