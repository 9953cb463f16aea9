/*
 * Links one user to one DefinedField with a value; the back-reference is marked JsonIgnore, so
 * System.Text.Json skips it and does not cycle back into DefinedField.
 */
using Microsoft.AspNetCore.Identity;
using System.Text.Json.Serialization;

namespace NorvaVel.Reports.Core.Models.DefineFields
{
    public class UserDefinedField
    {
        public int DefinedFieldId { get; set; }
        public string UserId { get; set; }
        public string Value { get; set; }
        public IdentityUser User { get; set; }
        [JsonIgnore]
        public DefinedField DefinedField { get; set; }
    }
}
