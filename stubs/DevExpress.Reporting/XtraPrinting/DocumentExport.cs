// Stand-in for DevExpress XtraPrinting (no registry serves it): writes a rendered document (one table after another,
// each with a header row of column names) as CSV by own code, XLSX through ClosedXML (a sheet per table),
// DOCX through DocumentFormat.OpenXml and PDF through PDFsharp with the fonts PDFsharp ships.
using System.Data;
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace DevExpress.XtraPrinting;

/// <summary>
/// Each export goes through the DataSet's tables in order and writes, for each table, a header row
/// of column names and then each row's values as invariant-culture text. The static constructor
/// sets the shipped-font resolver only when no resolver is set yet. Csv quotes any field that holds
/// the separator, a quote or a line break, and puts a blank line between tables. Xlsx adds an empty
/// Sheet1 when there are no tables. Docx skips tables with no columns. Pdf starts a new landscape
/// page once y passes the bottom margin, and drops characters from a cell's text until it fits.
/// </summary>
internal static class DocumentExport
{
    static DocumentExport()
    {
        GlobalFontSettings.FontResolver ??= new ShippedFontResolver();
    }

    private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

    private static IEnumerable<string> Header(DataTable table) => table.Columns.Cast<DataColumn>().Select(c => c.ColumnName);

    internal static void Csv(DataSet document, Stream stream, string separator)
    {
        using StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\r\n" };
        string Field(string value) => value.Contains(separator) || value.IndexOfAny(['"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        for (int i = 0; i < document.Tables.Count; i++)
        {
            if (i > 0)
            { writer.WriteLine(); }
            writer.WriteLine(string.Join(separator, Header(document.Tables[i]).Select(Field)));
            foreach (DataRow row in document.Tables[i].Rows)
            { writer.WriteLine(string.Join(separator, row.ItemArray.Select(v => Field(Text(v))))); }
        }
    }

    internal static void Xlsx(DataSet document, Stream stream)
    {
        using XLWorkbook workbook = new XLWorkbook();
        foreach (DataTable table in document.Tables)
        {
            IXLWorksheet sheet = workbook.Worksheets.Add(table.TableName);
            for (int c = 0; c < table.Columns.Count; c++)
            { sheet.Cell(1, c + 1).Value = table.Columns[c].ColumnName; }
            if (table.Rows.Count > 0)
            { sheet.Cell(2, 1).InsertData(table); }
        }
        if (workbook.Worksheets.Count == 0)
        { workbook.Worksheets.Add("Sheet1"); }
        workbook.SaveAs(stream);
    }

    internal static void Docx(DataSet document, Stream stream)
    {
        using MemoryStream buffer = new MemoryStream();
        using (WordprocessingDocument word = WordprocessingDocument.Create(buffer, WordprocessingDocumentType.Document))
        {
            Body body = new Body();
            foreach (DataTable table in document.Tables.Cast<DataTable>().Where(t => t.Columns.Count > 0))
            {
                body.Append(Paragraph(table.TableName));
                Table grid = new Table(new TableProperties(new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 }, new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })),
                    new TableGrid(table.Columns.Cast<DataColumn>().Select(_ => new GridColumn())));
                grid.Append(Row(Header(table)));
                foreach (DataRow row in table.Rows)
                { grid.Append(Row(row.ItemArray.Select(Text))); }
                body.Append(grid);
            }
            body.Append(new Paragraph());
            word.AddMainDocumentPart().Document = new Document(body);
        }
        buffer.WriteTo(stream);
    }

    private static Paragraph Paragraph(string text) => new Paragraph(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    private static TableRow Row(IEnumerable<string> cells) => new TableRow(cells.Select(c => new TableCell(Paragraph(c))));

    internal static void Pdf(DataSet document, Stream stream)
    {
        const double margin = 36, lineHeight = 11;
        XFont font = new XFont("Report", 8), bold = new XFont("Report", 8, XFontStyleEx.Bold);
        using PdfDocument pdf = new PdfDocument();
        PdfPage page = null;
        XGraphics graphics = null;
        double y = 0;

        void Line(IList<string> cells, XFont lineFont)
        {
            if (graphics == null || y > page.Height.Point - margin)
            {
                graphics?.Dispose();
                page = pdf.AddPage();
                page.Orientation = PdfSharp.PageOrientation.Landscape;
                graphics = XGraphics.FromPdfPage(page);
                y = margin;
            }
            double width = (page.Width.Point - 2 * margin) / Math.Max(1, cells.Count);
            for (int i = 0; i < cells.Count; i++)
            {
                string text = cells[i];
                while (text.Length > 0 && graphics.MeasureString(text, lineFont).Width > width - 4)
                { text = text[..^1]; }
                graphics.DrawString(text, lineFont, XBrushes.Black, margin + i * width, y, XStringFormats.TopLeft);
            }
            y += lineHeight;
        }

        foreach (DataTable table in document.Tables)
        {
            Line([table.TableName], bold);
            Line(Header(table).ToList(), bold);
            foreach (DataRow row in table.Rows)
            { Line(row.ItemArray.Select(Text).ToList(), font); }
            y += lineHeight;
        }
        if (graphics == null)
        { Line([], font); }
        graphics.Dispose();
        pdf.Save(stream, false);
    }

    // Linux machines may have no system fonts; PDFsharp ships Segoe WP, which every family name maps to.
    private sealed class ShippedFontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new FontResolverInfo(bold ? "SegoeWPBold" : "SegoeWP", false, italic);

        public byte[] GetFont(string faceName) => faceName == "SegoeWPBold" ? PdfSharp.WPFonts.FontDataHelper.SegoeWPBold : PdfSharp.WPFonts.FontDataHelper.SegoeWP;
    }
}
