namespace NorvaVel.Reports.Core.Models.DataService;

/// <summary>
/// User-Defined Field parameter passed to a data transform.
/// </summary>
[Serializable]
public class UDFParameter
{
    /// <summary>
    /// Lower-case property names stand as they are, so serialized output uses these exact names.
    /// </summary>
    public string definedFieldName { get; set; } = null!;
    public string definedFieldDesc { get; set; } = null!;
    public string user { get; set; } = null!;
    public string value { get; set; } = null!;
    public string queryIdentifier { get; set; } = null!;
}
