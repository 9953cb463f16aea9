// Stand-in for the DevExpress dashboard state and Excel export options (no registry serves them): what the project's dashboard export passes.
using System.Text.Json;

namespace DevExpress.DashboardCommon;

public class DashboardState
{
    /// <summary>
    /// Checks that the client's state is JSON; the stand-in's export does not apply it (the
    /// dashboard items it would filter are not rebuilt).
    /// </summary>
    public void LoadFromJson(string json)
    {
        using (JsonDocument.Parse(json))
        {
        }
    }
}

public class DashboardExcelExportOptions
{
    public ExcelFormat Format { get; set; }

    public bool ExportFilters { get; set; }

    public bool ExportParameters { get; set; }
}

public enum ExcelFormat
{
    Xlsx
}
