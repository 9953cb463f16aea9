/*
 * Defined field entity with an integer Id, a name, a query identifier and a description, owning a
 * collection of per-user UserDefinedField values.
 */
using Microsoft.AspNetCore.Identity;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.DefineFields
{
    public class DefinedField
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string QueryIdentifier { get; set; }
        public string Description { get; set; }
        public ICollection<UserDefinedField> UserDefinedFields { get; set; }
    }
}
