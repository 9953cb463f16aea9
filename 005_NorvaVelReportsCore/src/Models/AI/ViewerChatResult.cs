/*
 * Holds a viewer chat reply: the conversation id, the message text and the response id.
 */
namespace NorvaVel.Reports.Core.Models.AI
{
    public class ViewerChatResult
    {
        public string ConversationId
        {
            get; set;
        }

        public string Message
        {
            get; set;
        }

        public string ResponseId
        {
            get; set;
        }
    }
}
