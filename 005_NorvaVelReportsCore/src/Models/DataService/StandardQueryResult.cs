/*
 * Pairs a message string with a result string as one object.
 */
namespace NorvaVel.Reports.Core.Models.DataService
{
    public class StandardQueryResult
    {
        public string Message { get; set; }
        public string Result { get; set; }
    }
}
