/*
 * Holds a serializable pair of start and end DateTime values.
 */
using System;

namespace NorvaVel.Reports.Core.Models.API
{
    [Serializable]
    public class LogParameter
    {
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
    }
}
