/*
 * Serializable record holding a name, a description and a query identifier.
 */
using System;

namespace NorvaVel.Reports.Core.Models.API
{
    [Serializable]
    public class UDF {

        public string Name { get; set; }
        public string Desc { get; set; }
        public string QueryIdentifier { get; set; }
    }
}
