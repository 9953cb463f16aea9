/*
 * Sends one chat turn from a report viewer to a hosted model service over HTTP and returns the
 * reply. It checks the context, uploads each usable attachment to the files endpoint, builds a
 * JSON request that points to the uploaded file ids, posts it to the responses endpoint, and reads
 * back the reply text and the ids needed to continue the chat. One HttpClient is created per call,
 * carries the caller's bearer key, and is used for the uploads and then the final request, so
 * every upload finishes before the payload is built. A failure at either endpoint is logged and
 * thrown as InvalidOperationException, using the service's own error message when one can be read.
 * Info logging happens only when EnableApiLogging is set; error logging always happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorvaVel.Reports.Services
{
    public class ViewerChatService : IViewerChatService
    {
        /// <summary>
        /// Full endpoint URLs are built once in the constructor from the configured base URL and
        /// are then reused for every call.
        /// </summary>
        private readonly string FilesEndpoint;
        private readonly string ResponsesEndpoint;
        private readonly ILogger<ViewerChatService> logger;
        /// <summary>
        /// OpenAI:BaseUrl names the API host (default https://api.openai.com).
        /// </summary>
        public ViewerChatService(ILogger<ViewerChatService> logger, IConfiguration configuration)
        {
            this.logger = logger;
            string baseUrl = (configuration["OpenAI:BaseUrl"] ?? "https://api.openai.com").TrimEnd('/');
            FilesEndpoint = baseUrl + "/v1/files";
            ResponsesEndpoint = baseUrl + "/v1/responses";
        }

        /// <summary>
        /// The returned ConversationId is what a caller passes back as context.ConversationId on
        /// the next turn, where BuildPayload sends it as previous_response_id.
        /// </summary>
        public async Task<ViewerChatResult> SendMessageAsync(ViewerChatContext context, CancellationToken cancellationToken = default)
        {
            // All checks run before any network call, so a blank model, message or key fails
            // without uploading anything; whitespace-only values count as missing.
            ArgumentNullException.ThrowIfNull(context);
            if (string.IsNullOrWhiteSpace(context.Model))
            {
                throw new ArgumentException("A chat model is required.", nameof(context));
            }
            if (string.IsNullOrWhiteSpace(context.UserMessage))
            {
                throw new ArgumentException("A user message is required.", nameof(context));
            }
            if (string.IsNullOrWhiteSpace(context.ApiKey))
            {
                throw new ArgumentException("An API key is required.", nameof(context));
            }

            // A TimeoutMinutes of zero or less falls back to 3 minutes, and 5 gives 5 minutes. The
            // timeout applies to each request separately, so every upload and the final post each
            // get the full span. The client is disposed when the method returns.
            using var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(context.TimeoutMinutes > 0 ? context.TimeoutMinutes : 3)
            };
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", context.ApiKey);

            // If any upload throws, the exception leaves this method before the chat request is
            // built or sent.
            var uploadedAttachments = await UploadAttachmentsAsync(httpClient, context, cancellationToken).ConfigureAwait(false);
            var payload = BuildPayload(context, uploadedAttachments);

            using var request = new HttpRequestMessage(HttpMethod.Post, ResponsesEndpoint)
            {
                Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };

            if (context.EnableApiLogging)
            {
                logger.LogApplication($"{GetBeltalorLogSource(context)} API request starting. Report:{context.ReportName} ViewerType:{context.ViewerType} ChatId:{context.ChatId ?? "(none)"} Model:{context.Model} Conversation:{(string.IsNullOrWhiteSpace(context.ConversationId) ? "New" : "Existing")} Attachments:{uploadedAttachments.Count} WebTools:{context.EnableWebTools} CodeInterpreter:{context.EnableCodeInterpreter}", "WebReports", "Info", context.UserId, 0, context.ViewId, 438, null);
            }

            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that a failed call can still yield the
            // service's error text.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // TryReadError returns null for an empty body or for JSON without error.message,
                // which leads to a message such as "Viewer chat failed with 500 Internal Server
                // Error.".
                var message = TryReadError(responseBody) ?? $"Viewer chat failed with {(int)response.StatusCode} {response.ReasonPhrase}.";
                logger.LogApplication($"{GetBeltalorLogSource(context)} API request failed. StatusCode:{(int)response.StatusCode} Reason:{response.ReasonPhrase} Error:{message}", "WebReports", "Error", context.UserId, 0, context.ViewId, 442, null);
                throw new InvalidOperationException(message);
            }

            JObject responseJson;
            try
            {
                responseJson = JObject.Parse(responseBody);
            }
            catch (JsonException ex)
            {
                logger.LogApplication(ex, GetBeltalorLogSource(context) + " API response could not be parsed.", new LogAction { ApplicationType = "WebReports", ErrorId = 443, ErrorType = "Error", UserId = context.UserId, ViewId = context.ViewId });
                // The parse error is logged with its exception and then rethrown unchanged, so
                // callers see the original JsonException.
                throw;
            }

            var outputText = ExtractOutputText(responseJson);

            if (context.EnableApiLogging)
            {
                logger.LogApplication($"{GetBeltalorLogSource(context)} API request completed. Report:{context.ReportName} ViewerType:{context.ViewerType} ChatId:{context.ChatId ?? "(none)"} Model:{context.Model} ResponseId:{responseJson.Value<string>("id")}", "WebReports", "Info", context.UserId, 0, context.ViewId, 444, null);
            }

            // ConversationId and ResponseId normally hold the same value, because
            // ExtractConversationStateId returns the top-level "id" first when it is present.
            return new ViewerChatResult
            {
                ConversationId = ExtractConversationStateId(responseJson),
                Message = outputText,
                ResponseId = responseJson.Value<string>("id")
            };
        }

        private async Task<IList<UploadedViewerChatAttachment>> UploadAttachmentsAsync(HttpClient httpClient, ViewerChatContext context, CancellationToken cancellationToken)
        {
            var uploadedAttachments = new List<UploadedViewerChatAttachment>();
            // Null entries, attachments with null or empty Data, and attachments with a blank
            // FileName are dropped without an error, so they are neither uploaded nor counted in
            // the logs below.
            var attachments = context.Attachments
                .Where(a => a != null && a.Data is { Length: > 0 } && !string.IsNullOrWhiteSpace(a.FileName))
                .ToList();

            if (context.EnableApiLogging)
            {
                logger.LogApplication($"{GetBeltalorLogSource(context)} attachment upload batch starting. Report:{context.ReportName} ViewerType:{context.ViewerType} ChatId:{context.ChatId ?? "(none)"} Attachments:{attachments.Count} TotalBytes:{attachments.Sum(a => a.Data.Length)}", "WebReports", "Info", context.UserId, 0, context.ViewId, 439, null);
            }

            foreach (var attachment in attachments)
            {
                // The form and its file content are disposed at the end of each iteration, only
                // after that file's post has completed.
                using var form = new MultipartFormDataContent();
                using var fileContent = new ByteArrayContent(attachment.Data);
                // A missing content type is sent as application/octet-stream.
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(string.IsNullOrWhiteSpace(attachment.ContentType) ? "application/octet-stream" : attachment.ContentType);
                // Each file is posted as multipart form data with a "purpose" field of
                // "assistants" and a "file" part named after the attachment.
                form.Add(new StringContent("assistants"), "purpose");
                form.Add(fileContent, "file", attachment.FileName);

                if (context.EnableApiLogging)
                {
                    logger.LogApplication($"{GetBeltalorLogSource(context)} attachment upload starting. FileName:{attachment.FileName} ContentType:{attachment.ContentType} Length:{attachment.Data.Length} ChatId:{context.ChatId ?? "(none)"}", "WebReports", "Info", context.UserId, 0, context.ViewId, 440, null);
                }

                using var response = await httpClient.PostAsync(FilesEndpoint, form, cancellationToken).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var message = TryReadError(responseBody) ?? $"Viewer chat file upload failed with {(int)response.StatusCode} {response.ReasonPhrase}.";
                    logger.LogApplication($"{GetBeltalorLogSource(context)} attachment upload failed. FileName:{attachment.FileName} StatusCode:{(int)response.StatusCode} Reason:{response.ReasonPhrase} Error:{message}", "WebReports", "Error", context.UserId, 0, context.ViewId, 441, null);
                    throw new InvalidOperationException(message);
                }

                JObject responseJson;
                try
                {
                    responseJson = JObject.Parse(responseBody);
                }
                catch (JsonException ex)
                {
                    logger.LogApplication(ex, GetBeltalorLogSource(context) + " attachment upload response could not be parsed. FileName:" + attachment.FileName, new LogAction { ApplicationType = "WebReports", ErrorId = 445, ErrorType = "Error", UserId = context.UserId, ViewId = context.ViewId });
                    throw;
                }

                // A successful status is not enough on its own: a body without an "id" is treated
                // as a failed upload, because the chat request needs that id to refer to the file.
                var fileId = responseJson.Value<string>("id");
                if (string.IsNullOrWhiteSpace(fileId))
                {
                    logger.LogApplication($"{GetBeltalorLogSource(context)} attachment upload failed: missing file id. FileName:{attachment.FileName}", "WebReports", "Error", context.UserId, 0, context.ViewId, 446, null);
                    throw new InvalidOperationException($"Viewer chat file upload did not return a file id for {attachment.FileName}.");
                }

                if (context.EnableApiLogging)
                {
                    logger.LogApplication($"{GetBeltalorLogSource(context)} attachment upload completed. FileName:{attachment.FileName} FileId:{fileId} ChatId:{context.ChatId ?? "(none)"}", "WebReports", "Info", context.UserId, 0, context.ViewId, 447, null);
                }

                // Results are added in upload order, and BuildPayload later adds the file
                // references in that same order.
                uploadedAttachments.Add(new UploadedViewerChatAttachment
                {
                    FileId = fileId,
                    FileName = attachment.FileName
                });
            }

            return uploadedAttachments;
        }

        /// <summary>
        /// "Finished Report" is compared without regard to case; any other ViewerType, including a
        /// null one or a null context, gives "Beltalor Visualize".
        /// </summary>
        private static string GetBeltalorLogSource(ViewerChatContext context)
        {
            return string.Equals(context?.ViewerType, "Finished Report", StringComparison.OrdinalIgnoreCase)
                ? "Beltalor Finished Report"
                : "Beltalor Visualize";
        }

        /// <summary>
        /// Builds the request body. Its input array holds an optional system message and then one
        /// user message, whose content is the text first and then one input_file item per uploaded
        /// file.
        /// </summary>
        private static JObject BuildPayload(ViewerChatContext context, IEnumerable<UploadedViewerChatAttachment> uploadedAttachments)
        {
            var conversation = new JArray();

            // The chat-id marker is added only on the first turn, when there is no ConversationId
            // and a ChatId is set. Later turns send only the new user message and
            // previous_response_id.
            if (string.IsNullOrWhiteSpace(context.ConversationId) && !string.IsNullOrWhiteSpace(context.ChatId))
            {
                conversation.Add(new JObject
                {
                    ["role"] = "system",
                    ["content"] = new JArray
                    {
                        new JObject
                        {
                            ["type"] = "input_text",
                            ["text"] = $"[[BELTALOR_CHAT_ID:{context.ChatId}]]"
                        }
                    }
                });
            }

            var content = new JArray
            {
                new JObject
                {
                    ["type"] = "input_text",
                    ["text"] = context.UserMessage
                }
            };

            // Entries that are null or have a blank FileId are skipped, so only real file ids go
            // into the request.
            foreach (var attachment in uploadedAttachments.Where(a => !string.IsNullOrWhiteSpace(a?.FileId)))
            {
                content.Add(new JObject
                {
                    ["type"] = "input_file",
                    ["file_id"] = attachment.FileId
                });
            }

            conversation.Add(new JObject
            {
                ["role"] = "user",
                ["content"] = content
            });

            // A null Instructions value is sent as an empty string rather than left out.
            var payload = new JObject
            {
                ["model"] = context.Model,
                ["store"] = true,
                ["instructions"] = context.Instructions ?? string.Empty,
                ["input"] = conversation
            };

            // previous_response_id links this turn to the earlier response, so the earlier
            // messages are not resent.
            if (!string.IsNullOrWhiteSpace(context.ConversationId))
            {
                payload["previous_response_id"] = context.ConversationId;
            }

            // A MaxOutputTokens of zero or less is left out, just as a null one is. Temperature
            // and TopP are sent whenever they are set, and no range is checked here.
            if (context.MaxOutputTokens.HasValue && context.MaxOutputTokens.Value > 0)
            {
                payload["max_output_tokens"] = context.MaxOutputTokens.Value;
            }
            if (context.Temperature.HasValue)
            {
                payload["temperature"] = context.Temperature.Value;
            }
            if (context.TopP.HasValue)
            {
                payload["top_p"] = context.TopP.Value;
            }

            var tools = new JArray();
            if (context.EnableWebTools)
            {
                tools.Add(new JObject { ["type"] = "web_search" });
            }
            if (context.EnableCodeInterpreter)
            {
                tools.Add(new JObject
                {
                    ["type"] = "code_interpreter",
                    ["container"] = new JObject { ["type"] = "auto" }
                });
            }

            // The "tools" key is left out entirely when neither web search nor the code
            // interpreter is enabled.
            if (tools.Count > 0)
            {
                payload["tools"] = tools;
            }

            return payload;
        }

        /// <summary>
        /// The top-level "id" is used first. Without it, "conversation" is read either as a plain
        /// string or as an object's "id", so {"conversation":"c1"} and {"conversation":{"id":"c1"}}
        /// both yield "c1". If neither is present, the result is null.
        /// </summary>
        private static string ExtractConversationStateId(JObject responseJson)
        {
            if (responseJson == null)
            {
                return null;
            }

            var id = responseJson.Value<string>("id");
            if (!string.IsNullOrWhiteSpace(id))
            {
                return id;
            }

            var conversation = responseJson["conversation"];
            if (conversation == null)
            {
                return null;
            }

            if (conversation.Type == JTokenType.String)
            {
                return conversation.Value<string>();
            }

            return conversation["id"]?.Value<string>();
        }

        /// <summary>
        /// A non-blank top-level output_text is returned trimmed. Otherwise the method walks
        /// output[].content[] and collects the non-blank text of each item whose type is
        /// "output_text" or "text" (compared without regard to case).
        /// </summary>
        private static string ExtractOutputText(JObject responseJson)
        {
            var outputText = responseJson.Value<string>("output_text");
            if (!string.IsNullOrWhiteSpace(outputText))
            {
                return outputText.Trim();
            }

            var output = responseJson["output"];
            var outputSegments = output?
                .Children<JObject>()
                .SelectMany(item => item["content"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
                .Where(contentItem => string.Equals(contentItem.Value<string>("type"), "output_text", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(contentItem.Value<string>("type"), "text", StringComparison.OrdinalIgnoreCase))
                .Select(contentItem => contentItem.Value<string>("text"))
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .ToList();

            if (outputSegments != null && outputSegments.Count > 0)
            {
                // Segments are joined with a blank line between them, so "A" and "B" become "A",
                // an empty line, then "B".
                return string.Join(Environment.NewLine + Environment.NewLine, outputSegments).Trim();
            }

            // The result is never null: this fixed message is returned when no text is found.
            return "No response text was returned from the AI service.";
        }

        /// <summary>
        /// Returns the error.message of a JSON body, returns null for a blank body or for JSON
        /// without that field, and returns the raw body itself when it is not JSON.
        /// </summary>
        private static string TryReadError(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                var payload = JObject.Parse(body);
                return payload["error"]?["message"]?.Value<string>();
            }
            catch (JsonException)
            {
                return body;
            }
        }

        /// <summary>
        /// Holds the file id the files endpoint returned for one attachment, together with the
        /// attachment's name, for use by BuildPayload.
        /// </summary>
        private class UploadedViewerChatAttachment
        {
            public string FileId { get; set; }
            public string FileName { get; set; }
        }
    }
}
