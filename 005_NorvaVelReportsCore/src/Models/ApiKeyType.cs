namespace NorvaVel.Reports.Core.Models
{
    /// <summary>
    /// The values start at 1, so 0 is not a valid key type.
    /// </summary>
    public enum ApiKeyType
    {
        ReportDesigner = 1,
        Management = 2
    }
}
