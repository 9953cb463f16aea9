/*
 * ForgotUsernameEmailTemplateConfiguration section holding the ForgotUsername template as a single
 * string.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class ForgotUsernameEmailTemplateConfigurationOptions
    {
        public const string SECTION_NAME = "ForgotUsernameEmailTemplateConfiguration";
        public string ForgotUsername { get; set; }
    }
}
