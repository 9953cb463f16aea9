namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// The hosts allowed to frame the pages; the "2" keeps the name apart from the options' own.
/// </summary>
public class IFRAMEViewModel
{
    public string AllowedHosts2 { get; set; }
}
