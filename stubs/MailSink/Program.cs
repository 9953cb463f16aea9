// Stand-in for the mail server and Microsoft Graph that the e-mail code sends through (SMTP and the Graph
// transport of the e-mail profile). A local sink: it delivers nothing, it writes each message it receives
// as an .eml file into MailFolder (default "mail" under the content root).
// SMTP on 127.0.0.1:SmtpPort (default 2525), no TLS, AUTH PLAIN/LOGIN accepted with any credentials; the
// SMTP protocol is served by the SmtpServer package. HTTP on --urls, else http://127.0.0.1:5102, answers
// the two Graph requests the code makes: the app-only token (POST /{tenantId}/oauth2/v2.0/token,
// client_credentials with a non-empty client secret) and sendMail (POST /v1.0/users/{from}/sendMail with
// a bearer token issued here, 202 Accepted).
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Storage;

var builder = WebApplication.CreateBuilder(args);
var folder = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["MailFolder"] ?? "mail");
Directory.CreateDirectory(folder);
var app = builder.Build();
var tokens = new ConcurrentDictionary<string, DateTime>();

app.MapPost("/{tenantId}/oauth2/v2.0/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
        return Results.Json(new { error = "invalid_client", error_description = "client_credentials with a client id and a non-empty client secret are required." }, statusCode: 401);
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = DateTime.UtcNow.AddHours(1);
    return Results.Json(new { token_type = "Bearer", expires_in = 3600, access_token = token });
});

app.MapPost("/v1.0/users/{from}/sendMail", async (string from, HttpRequest request, HttpResponse response) =>
{
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth[7..], out var expires) || expires < DateTime.UtcNow)
        return Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "A bearer token issued by this sink is required." } }, statusCode: 401);
    var message = (await JsonNode.ParseAsync(request.Body))?["message"];
    if (message == null)
        return Results.Json(new { error = new { code = "ErrorInvalidRequest", message = "The request has no message." } }, statusCode: 400);

    var mime = new MimeMessage { Subject = (string)message["subject"] ?? "" };
    mime.From.Add(MailboxAddress.Parse((string)message["from"]?["emailAddress"]?["address"] ?? from));
    foreach (var (name, list) in new[] { ("toRecipients", mime.To), ("ccRecipients", mime.Cc), ("bccRecipients", mime.Bcc) })
        foreach (var recipient in message[name]?.AsArray() ?? [])
            list.Add(new MailboxAddress((string)recipient?["emailAddress"]?["name"], (string)recipient?["emailAddress"]?["address"]));
    var html = string.Equals((string)message["body"]?["contentType"], "html", StringComparison.OrdinalIgnoreCase);
    mime.Body = new TextPart(html ? "html" : "plain") { Text = (string)message["body"]?["content"] ?? "" };
    FolderMessageStore.Save(folder, stream => mime.WriteTo(stream));
    response.Headers["request-id"] = Guid.NewGuid().ToString();
    return Results.StatusCode(202);
});

var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new FolderMessageStore(folder));
services.Add(new AnyUserAuthenticator());
var smtp = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder()
    .ServerName("localhost")
    .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, builder.Configuration.GetValue("SmtpPort", 2525))).AllowUnsecureAuthentication())
    .Build(), services);

await await Task.WhenAny(smtp.StartAsync(app.Lifetime.ApplicationStopping), app.RunAsync(app.Configuration["urls"] == null ? "http://127.0.0.1:5102" : null));

sealed class FolderMessageStore(string folder) : MessageStore
{
    public override Task<SmtpServer.Protocol.SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        Save(folder, stream => stream.Write(buffer.ToArray()));
        return Task.FromResult(SmtpServer.Protocol.SmtpResponse.Ok);
    }

    // Writes under a temporary name and then renames, so a reader never sees a half-written .eml.
    public static void Save(string folder, Action<Stream> write)
    {
        var path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}");
        using (var stream = File.Create(path + ".tmp"))
            write(stream);
        File.Move(path + ".tmp", path + ".eml");
    }
}

sealed class AnyUserAuthenticator : UserAuthenticator
{
    public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) => Task.FromResult(true);
}
