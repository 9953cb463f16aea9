/*
 * Serializable set of publishing inputs for a view: its name and info, connection profiles, roles
 * and report types as strings, an expiry day count, a description and a category.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{    [Serializable]
    public class PublishParameter
    {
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
