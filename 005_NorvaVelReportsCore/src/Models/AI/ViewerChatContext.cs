/*
 * Gathers the inputs for one viewer chat request: chat, user, view, report and conversation
 * identifiers, the viewer type, the model and API key, the user's message and instructions, and
 * switches for web tools, the code interpreter and API logging. It also holds a timeout in
 * minutes, optional limits for output tokens, temperature and top-p, and file attachments.
 */
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.AI
{
    public class ViewerChatContext
    {
        public string ChatId
        {
            get; set;
        }

        public string UserId
        {
            get; set;
        }

        public string ViewId
        {
            get; set;
        }

        public string ReportName
        {
            get; set;
        }

        public string ViewerType
        {
            get; set;
        }

        public string ConversationId
        {
            get; set;
        }

        public string Model
        {
            get; set;
        }

        public string ApiKey
        {
            get; set;
        }

        public string UserMessage
        {
            get; set;
        }

        public string Instructions
        {
            get; set;
        }

        public bool EnableWebTools
        {
            get; set;
        }

        public bool EnableCodeInterpreter
        {
            get; set;
        }

        public bool EnableApiLogging
        {
            get; set;
        }

        public int TimeoutMinutes
        {
            get; set;
        }

        /// <summary>
        /// These three are nullable, so null leaves the value unset, which is distinct from zero.
        /// </summary>
        public int? MaxOutputTokens
        {
            get; set;
        }

        public decimal? Temperature
        {
            get; set;
        }

        public decimal? TopP
        {
            get; set;
        }

        /// <summary>
        /// Starts as an empty list, so callers can add attachments without creating one first,
        /// although the setter can replace it.
        /// </summary>
        public IList<ViewerChatAttachment> Attachments { get; set; } = new List<ViewerChatAttachment>();
    }
}
