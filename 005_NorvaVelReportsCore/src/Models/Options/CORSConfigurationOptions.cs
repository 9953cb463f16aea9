/*
 * CORSConfiguration section holding the allowed hosts as one string.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class CORSConfigurationOptions
    {
        public const string SECTION_NAME = "CORSConfiguration";
        public string AllowedHosts { get; set; }

    }
}
