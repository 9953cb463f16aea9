/*
 * Serializable pair of string identifiers, viewID and completedID, with no validation.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class OpenCompletedParameter
    {
        public string viewID { get; set; }
        public string completedID { get; set; }
    }
}
