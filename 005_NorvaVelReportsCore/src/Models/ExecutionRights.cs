namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// What a user may do with a report through the roles assigned to it: each right is one report
/// type ("Detail Grid", "Summary Grid", "Finished Report", "Visualize"); ReExcute is for admins
/// and the owner of a stored result.
/// </summary>
public class ExecutionRights
{
    public string ReportId { get; set; }
    public bool Details { get; set; }
    public bool Summary { get; set; }
    public bool Finished { get; set; }
    public bool Visualize { get; set; }
    public bool ReExcute { get; set; }

    /// <summary>
    /// The report types the rights allow, as the viewer names them.
    /// </summary>
    public IEnumerable<string> EnabledTypes
    {
        get
        {
            var types = new List<string>();
            if (Details) types.Add("Detail Grid");
            if (Summary) types.Add("Summary Grid");
            if (Finished) types.Add("Finished Report");
            if (Visualize) types.Add("Visualize");
            return types;
        }
    }
}
