/*
 * IFRAMEConfiguration section; Enabled is true only when AllowedHosts holds at least one
 * non-whitespace character, so an empty or blank value turns it off.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class IFRAMEConfigurationOptions
    {
        public const string SECTION_NAME = "IFRAMEConfiguration";
        public string AllowedHosts { get; set; }

        public bool Enabled => !string.IsNullOrEmpty(AllowedHosts) && !string.IsNullOrWhiteSpace(AllowedHosts);

    }
}
