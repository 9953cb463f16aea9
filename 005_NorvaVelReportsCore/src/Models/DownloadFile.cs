namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// A stored export ready to send: Output is the decrypted file, owned by the caller.
/// </summary>
public class DownloadFile
{
    public string Id { get; set; }
    public string ReportName { get; set; }
    public string Extension { get; set; }
    public MemoryStream Output { get; set; }
    public string ShortURL { get; set; }
}
