/*
 * ActiveDirectory configuration section carrying a Domain string and an Admin string.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class ActiveDirectoryOptions
    {
        public const string SECTION_NAME = "ActiveDirectory";
        public string Domain { get; set; }
        public string Admin { get; set; }
    }
}
