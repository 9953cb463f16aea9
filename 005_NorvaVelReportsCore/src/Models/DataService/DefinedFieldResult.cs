/*
 * Carries a message alongside a list of UDF items as one result object.
 */
using NorvaVel.Reports.Core.Models.API;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.DataService
{
    public class DefinedFieldResult
    {
        public string Message { get; set; }
        public List<UDF> DefinedFields { get; set; }
    }
}
