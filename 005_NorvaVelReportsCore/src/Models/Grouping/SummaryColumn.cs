/*
 * Describes one summary column by its original, clean, field and returned names plus a type held
 * as a string.
 */
using System;

namespace NorvaVel.Reports.Core.Models.Grouping
{
    public class SummaryColumn
    {
        public string OriginalName { get; set; }
        public string CleanName { get; set; }
        public string FieldName { get; set; }
        public string Type { get; set; }
        public string ReturnedName { get; set; }
    }
}
