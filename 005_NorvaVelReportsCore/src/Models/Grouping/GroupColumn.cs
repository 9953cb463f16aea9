using System;

namespace NorvaVel.Reports.Core.Models.Grouping
{
    /// <summary>
    /// Tracks one grouping column under its original, cleaned and summary display names.
    /// </summary>
    public class GroupColumn
    {
        public string OriginalName { get; set; }

        public string CleanName { get; set; }

        public string SummaryDisplayName { get; set; }

        public Type DataType { get; set; }

        //Keep to figure out what the field is named in the dataset during the summary generation
        public string ReturnedName { get; set; }
    }
}
