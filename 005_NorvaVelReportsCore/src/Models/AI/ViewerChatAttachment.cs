/*
 * Carries one file sent with a viewer chat message: its name, content type and raw bytes.
 */
namespace NorvaVel.Reports.Core.Models.AI
{
    public class ViewerChatAttachment
    {
        public string FileName
        {
            get; set;
        }

        public string ContentType
        {
            get; set;
        }

        public byte[] Data
        {
            get; set;
        }
    }
}
