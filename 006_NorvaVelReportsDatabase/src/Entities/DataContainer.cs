/*
 * Entity carrying report output and parameters as byte arrays, linked to a DataStorage record.
 */
namespace NorvaVel.Reports.Database.Entities
{

    public class DataContainer
    {
        public string Id { get; set; }
        public byte[] Output { get; set; }
        public byte[] Parameters { get; set; }
        public DataStorage DataStorage { get; set; }
    }

}
