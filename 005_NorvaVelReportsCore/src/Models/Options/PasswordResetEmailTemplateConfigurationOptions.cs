/*
 * Binds the PasswordEmailTemplateConfiguration section, whose key differs from the class name, to
 * PasswordReset.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class PasswordResetEmailTemplateConfigurationOptions
    {
        public const string SECTION_NAME = "PasswordEmailTemplateConfiguration";
        public string PasswordReset { get; set; }



    }
}
