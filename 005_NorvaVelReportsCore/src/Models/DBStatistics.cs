namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// Database size figures with sp_spaceused's names, each as text such as "123 MB".
/// </summary>
public class DBStatistics
{
    public string database_name { get; set; }
    public string database_size { get; set; }
    public string unallocated_space { get; set; }
    public string reserved { get; set; }
    public string data { get; set; }
    public string index_size { get; set; }
    public string unused { get; set; }
    public bool ErrorOccurred { get; set; }
}
