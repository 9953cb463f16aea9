/*
 * Entity holding three version strings in a row keyed by a text Id.
 */
namespace NorvaVel.Reports.Database.Entities
{

    public class Settings
    {
        public string Id { get; set; }
        public string WRVersion { get; set; }
        public string DBVersion { get; set; }
        public string VDMVersion { get; set; }
    }

}
