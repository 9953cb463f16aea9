/*
 * Holds the AI assistant options for one BeltalorChatType (tool switches, prompts, timeout,
 * logging) and builds them from a JSON fragment. Every instance starts from the values
 * ApplyDefaults sets for its chat type, and FromJsonPart then overrides only the keys that the
 * JSON supplies. SetChatType changes the type alone, while ApplyDefaults resets every option.
 */
using System;

namespace NorvaVel.Reports.Core.Models.AI
{
    public class BridgeitSettings
    {
        /// <summary>
        /// Marker that DecodeFromViewFile turns back into Environment.NewLine before the JSON is
        /// parsed.
        /// </summary>
        private const string NewLineToken = "<br/>";

        /// <summary>
        /// Without an explicit chat type, the Beltalor defaults apply.
        /// </summary>
        public BridgeitSettings() : this(BeltalorChatType.Beltalor)
        {
        }

        public BridgeitSettings(BeltalorChatType chatType)
        {
            ApplyDefaults(chatType);
        }

        public BeltalorChatType ChatType { get; set; }
        public bool WebTools { get; set; }
        public bool CodeInterpreter { get; set; }
        public bool IncludeLayout { get; set; }
        public string Prompt { get; set; }
        public string SystemPrompt { get; set; }
        public int Timeout { get; set; }
        public bool APILogging { get; set; }

        /// <summary>
        /// Changes only ChatType; the tool flags, prompts, timeout and logging keep their current
        /// values, so they can differ from the defaults ApplyDefaults would give the new type.
        /// </summary>
        public void SetChatType(BeltalorChatType chatType)
        {
            ChatType = chatType;
        }

        /// <summary>
        /// A null, empty or whitespace fragment returns pure defaults. Otherwise the text is parsed
        /// as a JSON object, which throws on invalid JSON, and each property named after a setting
        /// replaces the default only when it is present and not null. Example: for FRViewer with
        /// {"Timeout":10}, Timeout becomes 10 while Prompt keeps the FRViewer summary prompt and
        /// every other value stays at its default.
        /// </summary>
        public static BridgeitSettings FromJsonPart(
            string jsonPart,
            BeltalorChatType chatType)
        {
            var settings = new BridgeitSettings(chatType);

            if (string.IsNullOrWhiteSpace(jsonPart))
            {
                return settings;
            }

            // The markers are replaced in the raw JSON text before parsing, not in the individual
            // values afterwards.
            var values = Newtonsoft.Json.Linq.JObject.Parse(DecodeFromViewFile(jsonPart));
            // Reading nullable values tells a missing key apart from false: a missing key gives
            // null, so ?? keeps the default, whereas an explicit false overrides it.
            settings.WebTools = values.Value<bool?>(nameof(WebTools)) ?? settings.WebTools;
            settings.CodeInterpreter = values.Value<bool?>(nameof(CodeInterpreter)) ?? settings.CodeInterpreter;
            settings.IncludeLayout = values.Value<bool?>(nameof(IncludeLayout)) ?? settings.IncludeLayout;
            settings.Prompt = values.Value<string>(nameof(Prompt)) ?? settings.Prompt;
            settings.SystemPrompt = values.Value<string>(nameof(SystemPrompt)) ?? settings.SystemPrompt;
            settings.Timeout = values.Value<int?>(nameof(Timeout)) ?? settings.Timeout;
            settings.APILogging = values.Value<bool?>(nameof(APILogging)) ?? settings.APILogging;

            return settings;
        }

        /// <summary>
        /// Resets every option for chatType. IncludeLayout is false and, in every case,
        /// SystemPrompt is empty, Timeout is 3 and APILogging is true. The types differ only in
        /// WebTools, CodeInterpreter and Prompt.
        /// </summary>
        public void ApplyDefaults(BeltalorChatType chatType)
        {
            ChatType = chatType;
            IncludeLayout = false;

            switch (chatType)
            {
                case BeltalorChatType.Beltalor:
                    WebTools = true;
                    CodeInterpreter = true;
                    Prompt = string.Empty;
                    SystemPrompt = string.Empty;
                    Timeout = 3;
                    APILogging = true;
                    break;

                case BeltalorChatType.FRDesigner:
                    WebTools = true;
                    CodeInterpreter = false;
                    Prompt = string.Empty;
                    SystemPrompt = string.Empty;
                    Timeout = 3;
                    APILogging = true;
                    break;

                case BeltalorChatType.FRViewer:
                    WebTools = true;
                    CodeInterpreter = false;
                    Prompt = "Summarize the report in clear business language.";
                    SystemPrompt = string.Empty;
                    Timeout = 3;
                    APILogging = true;
                    break;

                case BeltalorChatType.VizDesigner:
                    WebTools = true;
                    CodeInterpreter = true;
                    Prompt = string.Empty;
                    SystemPrompt = string.Empty;
                    Timeout = 3;
                    APILogging = true;
                    break;

                case BeltalorChatType.VizViewer:
                    WebTools = true;
                    CodeInterpreter = true;
                    Prompt = "Summarize the dashboard in clear business language.";
                    SystemPrompt = string.Empty;
                    Timeout = 3;
                    APILogging = true;
                    break;

                case BeltalorChatType.ReportBuilder:
                    WebTools = true;
                    CodeInterpreter = true;
                    Prompt = string.Empty;
                    SystemPrompt = string.Empty;
                    Timeout = 3;
                    APILogging = true;
                    break;

                // Analysis is the only case that turns WebTools off.
                case BeltalorChatType.Analysis:
                    WebTools = false;
                    CodeInterpreter = false;
                    Prompt = "Summarize the reports in clear business language.";
                    SystemPrompt = string.Empty;
                    Timeout = 3;
                    APILogging = true;
                    break;

                // An unknown type gets the same values as Beltalor.
                default:
                    WebTools = true;
                    CodeInterpreter = true;
                    Prompt = string.Empty;
                    SystemPrompt = string.Empty;
                    Timeout = 3;
                    APILogging = true;
                    break;
            }
        }

        /// <summary>
        /// Returns null or empty input unchanged. Other input has each NewLineToken replaced by
        /// Environment.NewLine, so the line ending inserted depends on the host platform.
        /// </summary>
        private static string DecodeFromViewFile(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }

            return source.Replace(NewLineToken, Environment.NewLine);
        }
    }
}
