namespace NorvaVel.Reports.Core.Models
{
    /// <summary>
    /// The values start at 1, so 0 is not a valid key type.
    /// </summary>
    public enum ApiKeyType
    {
        ReportDesigner = 1,
        Management = 2,
        // The type a new key starts with in the settings form: a key that acts as its one assigned user.
        UserSpecific = ReportDesigner
    }
}
