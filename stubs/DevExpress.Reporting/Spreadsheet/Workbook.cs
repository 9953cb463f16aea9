// Stand-in for DevExpress Spreadsheet (no registry serves it): opens an XLSX workbook, adds hyperlinks to cells and
// saves it, through ClosedXML.
using System.Globalization;
using ClosedXML.Excel;

namespace DevExpress.Spreadsheet;

public enum DocumentFormat
{
    OpenXml
}

public class Workbook
{
    private XLWorkbook workbook = new XLWorkbook();

    /// <summary>The sheets by name (any case); an unknown name throws.</summary>
    public IReadOnlyDictionary<string, Worksheet> Worksheets => workbook.Worksheets.ToDictionary(s => s.Name, s => new Worksheet(s), StringComparer.OrdinalIgnoreCase);

    public void LoadDocument(Stream stream, DocumentFormat format) => workbook = new XLWorkbook(stream);

    public void SaveDocument(Stream stream, DocumentFormat format) => workbook.SaveAs(stream);
}

public class Worksheet
{
    internal Worksheet(IXLWorksheet sheet) => Cells = new CellCollection(sheet);

    public CellCollection Cells { get; }
    public HyperlinkCollection Hyperlinks { get; } = new();
}

public class CellCollection
{
    private readonly IXLWorksheet sheet;

    internal CellCollection(IXLWorksheet sheet) => this.sheet = sheet;

    /// <summary>A cell by its A1 address.</summary>
    public Cell this[string address] => new Cell(sheet.Cell(address));
}

public class Cell
{
    internal readonly IXLCell XLCell;

    internal Cell(IXLCell cell) => XLCell = cell;

    /// <summary>The cell's text as shown.</summary>
    public object Value => XLCell.GetFormattedString(CultureInfo.InvariantCulture);
}

public class HyperlinkCollection
{
    /// <summary>Links the cell and shows the text in it. An absolute URI is an outside link, anything else a place
    /// in the workbook (such as Sheet2!A1), whatever isExternal says.</summary>
    public void Add(Cell cell, string uri, bool isExternal, string displayText)
    {
        cell.XLCell.SetHyperlink(Uri.TryCreate(uri, UriKind.Absolute, out Uri link) ? new XLHyperlink(link) : new XLHyperlink(uri));
        cell.XLCell.Value = displayText;
    }
}
