/*
 * Serializable set of strings naming a defined field, its description, a user, a value and a query
 * identifier, alongside an Info string.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class UDFParameterOkta
    {
        public string Info { get; set; }

        public string definedFieldName { get; set; }

        public string definedFieldDesc { get; set; }

        public string user { get; set; }

        public string value { get; set; }

        public string queryIdentifier { get; set; }
    }
}
