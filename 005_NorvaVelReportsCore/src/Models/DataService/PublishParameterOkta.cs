/*
 * Same publishing inputs as PublishParameter with an extra Info string; the two classes share no
 * base type, so a field added to one is not carried over to the other.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class PublishParameterOkta
    {
        public string Info { get; set; }
        public string viewName { get; set; }
        public string viewInfo { get; set; }
        public string conProfiles { get; set; }
        public string roles { get; set; }
        public string reportTypes { get; set; }
        public int numberOfExpDays { get; set; }
        public string description { get; set; }
        public string category { get; set; }
    }
}
