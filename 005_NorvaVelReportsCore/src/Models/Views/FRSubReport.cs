/*
 * Holds a name and an untyped ArrayList of report entries, which the constructor creates empty.
 */
using System.Collections;

namespace NorvaVel.Reports.Core.Models.Views
{
    public class FRSubReport
    {
        public FRSubReport()   
        {
            this.Report = new ArrayList();
        }

        public string Name { get; set; }
        public ArrayList Report { get; set; }
    }
}
