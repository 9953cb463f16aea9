namespace NorvaVel.Reports.Core.Models.DefineFields
{
    /// <summary>
    /// This class is used to represent a user defined field that is created during the Create Visualized Dynamic Step of Report Definition Creation.
    /// </summary>
    public class VDMDefinedField
    {
        /// <summary>
        /// Unlike UserDefinedField, this carries no Id, user or DefinedField link.
        /// </summary>
        public string QueryValue { get; set; }
        public string Value {  get; set; }
    }
}
