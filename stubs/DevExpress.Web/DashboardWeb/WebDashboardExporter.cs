// Stand-in for the DevExpress dashboard exporter (no registry serves it): writes the data of a dashboard's data sources to XLSX through ClosedXML.
using ClosedXML.Excel;
using DevExpress.DashboardCommon;

namespace DevExpress.DashboardWeb;

public class WebDashboardExporter
{
    readonly DashboardConfigurator configurator;

    public WebDashboardExporter(DashboardConfigurator configurator)
    {
        this.configurator = configurator;
    }

    /// <summary>
    /// One sheet per data source the layout names, headed by the column names, holding the rows
    /// its DataLoading handler supplied (none when the handler gave no data). The client state
    /// and the filter/parameter options are not applied: the dashboard items are not rebuilt.
    /// </summary>
    public void ExportToExcel(string dashboardId, Stream stream, DashboardState state, DashboardExcelExportOptions options)
    {
        using var workbook = new XLWorkbook();
        foreach (var source in configurator.LoadDashboardData(dashboardId))
        {
            var sheet = workbook.Worksheets.Add(SheetName(source.Key, workbook));
            if (source.Value != null && source.Value.Columns.Count > 0)
                sheet.Cell(1, 1).InsertTable(source.Value, false);
        }
        // A workbook needs a sheet; a dashboard without data sources gets an empty one.
        if (workbook.Worksheets.Count == 0)
            workbook.Worksheets.Add("Sheet1");
        workbook.SaveAs(stream);
    }

    /// <summary>
    /// Excel sheet names: at most 31 characters, none of : \ / ? * [ ], unique ignoring case.
    /// </summary>
    static string SheetName(string name, XLWorkbook workbook)
    {
        foreach (char c in @":\/?*[]")
            name = name.Replace(c, '_');
        name = name.Length > 31 ? name.Substring(0, 31) : name;
        string unique = name;
        for (int i = 2; workbook.Worksheets.Contains(unique); i++)
            unique = name.Substring(0, Math.Min(name.Length, 31 - i.ToString().Length - 1)) + "_" + i;
        return unique;
    }
}
