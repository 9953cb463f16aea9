/*
 * Entity storing one email profile as a single Data string.
 */
namespace NorvaVel.Reports.Database.Entities
{

    public class EmailProfile
    {
        public int Id { get; set; }
        public string Data { get; set; }
    }

}
