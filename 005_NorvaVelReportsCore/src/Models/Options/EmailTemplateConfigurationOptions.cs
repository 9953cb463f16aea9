/*
 * EmailTemplateConfiguration section holding the Invitation template as one string.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class EmailTemplateConfigurationOptions
    {
        public const string SECTION_NAME = "EmailTemplateConfiguration";
        public string Invitation { get; set; }



    }
}
