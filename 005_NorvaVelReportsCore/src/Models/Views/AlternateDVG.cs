/*
 * Pairs a name with an in-memory stream; the constructor starts both empty so neither is null.
 */
using System.IO;

namespace NorvaVel.Reports.Core.Models.Views
{
    public class AlternateDVG
    {
        public string Name { get; set; }
        public MemoryStream MemStream { get; set; }

        public AlternateDVG()
        {
            this.MemStream = new MemoryStream();
            this.Name = "";
        }
    }
}
