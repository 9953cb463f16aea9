/*
 * LoggingCleanUp section: an enable flag and a RemoveAfterDays count, which is 0 when unset.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    public class LoggingCleanUpOptions
    {
        public const string SECTION_NAME = "LoggingCleanUp";
        public bool Enabled { get; set; }
        public int RemoveAfterDays { get; set; }
    }
}
