// Stand-in for the OpenAI API that ViewerChatService (POST /v1/files, POST /v1/responses) and
// OpenAiModelCatalog (GET /v1/models) call. No model runs here and nothing is analysed: it lists one model,
// keeps the name and size of each uploaded file in memory, and answers a chat turn with a fixed text saying
// it is a local stand-in, echoing what it was given (number of input messages, the first words of the last
// user message, the names and sizes of the attached files). Every request needs an Authorization bearer with
// a non-empty key (with --ApiKey given, that key), else 401 with an OpenAI-style error. Listens on --urls,
// else http://127.0.0.1:5103.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

// The model id contains "gpt" because OpenAiModelCatalog keeps only ids that do.
const string Model = "local-stand-in-gpt";
var app = WebApplication.CreateBuilder(args).Build();
var files = new ConcurrentDictionary<string, (string Name, long Size)>();

app.Use((context, next) =>
{
    var auth = context.Request.Headers.Authorization.ToString();
    if (auth.StartsWith("Bearer ") && !string.IsNullOrWhiteSpace(auth[7..]) && (app.Configuration["ApiKey"] ?? auth[7..]) == auth[7..])
        return next(context);
    context.Response.StatusCode = 401;
    return context.Response.WriteAsJsonAsync(new { error = new { message = "An API key is required (Authorization: Bearer <key>).", type = "invalid_request_error", code = "invalid_api_key" } });
});

app.MapGet("/v1/models", () => new { @object = "list", data = new[] { new { id = Model, @object = "model", created = 0, owned_by = "local-stand-in" } } });

app.MapPost("/v1/files", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null)
        return Results.Json(new { error = new { message = "A file is required.", type = "invalid_request_error" } }, statusCode: 400);
    var id = "file-" + Guid.NewGuid().ToString("N");
    files[id] = (file.FileName, file.Length);
    return Results.Json(new { id, @object = "file", bytes = file.Length, created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), filename = file.FileName, purpose = (string)form["purpose"] });
});

app.MapPost("/v1/responses", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var input = body?["input"] as JsonArray ?? [];
    var lastUser = input.LastOrDefault(item => (string)item?["role"] == "user")?["content"] as JsonArray ?? [];
    var words = ((string)lastUser.FirstOrDefault(part => (string)part?["type"] == "input_text")?["text"] ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    var attachments = lastUser.Where(part => (string)part?["type"] == "input_file")
        .Select(part => files.TryGetValue((string)part["file_id"] ?? "", out var file) ? $"{file.Name} ({file.Size} bytes)" : $"unknown file id {part["file_id"]}")
        .ToList();
    var text = "This is a local stand-in for the AI service: no model ran and nothing was analysed. "
        + $"It received {input.Count} input message(s); the last user message begins: \"{string.Join(' ', words.Take(12))}{(words.Length > 12 ? " ..." : "")}\". "
        + $"Attachments: {(attachments.Count == 0 ? "none" : string.Join(", ", attachments))}.";
    return Results.Json(new
    {
        id = "resp_" + Guid.NewGuid().ToString("N"),
        @object = "response",
        created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        status = "completed",
        model = (string)body?["model"] ?? Model,
        output = new[] { new { type = "message", role = "assistant", status = "completed", content = new[] { new { type = "output_text", text } } } }
    });
});

app.Run(app.Configuration["urls"] == null ? "http://127.0.0.1:5103" : null);
