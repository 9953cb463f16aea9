/*
 * Entity holding one configuration value as text, grouped by section and name.
 */
namespace NorvaVel.Reports.Database.Entities
{

    public class Configuration
    {
        public int Id { get; set; }
        public string Section { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

}
