// Stand-in for DevExpress XtraReports (no registry serves it): the report object model the project binds and exports.
// A layout is the stand-in's own plain XML (the designer that writes real layouts is not rebuilt):
// <Report Name=".." DataMember=".."> with <ScriptsSource>, <Parameters><Parameter Name=".." Value=".."/>,
// <CalculatedFields><CalculatedField Name=".."/>, <FormattingRules><FormattingRule Name=".."/> and <Bands>;
// every other element is a control named by its class (DetailBand, XRSubreport, ...; unknown names become a plain
// XRControl), string properties come from its attributes, children from <Controls>, <Bands>, <SubBands>, <Series>.
// The document holds the bound data: the report's table, then each detail report band's and subreport's.
using System.Data;
using System.Xml.Linq;
using DevExpress.XtraCharts;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;

namespace DevExpress.XtraReports.UI;

public class XtraReport : XRControl
{
    public object DataSource { get; set; }
    public string DataMember { get; set; }
    public string ScriptsSource { get; set; } = "";
    public List<Parameter> Parameters { get; } = new();
    public List<CalculatedField> CalculatedFields { get; } = new();
    public List<FormattingRule> FormattingRuleSheet { get; } = new();
    public List<Band> Bands => Controls.OfType<Band>().ToList();
    public PrintingSystem PrintingSystem { get; } = new();

    /// <summary>Replaces the report's content with the layout; with throwOnError false, a layout that cannot be read leaves the report empty.</summary>
    public void LoadLayoutFromXml(Stream stream, bool throwOnError = true)
    {
        Controls.Clear();
        Parameters.Clear();
        CalculatedFields.Clear();
        FormattingRuleSheet.Clear();
        ScriptsSource = "";
        XElement root;
        try
        { root = XDocument.Load(stream).Root; }
        catch (Exception) when (!throwOnError)
        { return; }

        Read(root, this);
        ScriptsSource = (string)root.Element("ScriptsSource") ?? ScriptsSource;
        Parameters.AddRange(root.Elements("Parameters").Elements().Select(p => new Parameter { Name = (string)p.Attribute("Name"), Value = (string)p.Attribute("Value") }));
        CalculatedFields.AddRange(root.Elements("CalculatedFields").Elements().Select(f => new CalculatedField { Name = (string)f.Attribute("Name") }));
        FormattingRuleSheet.AddRange(root.Elements("FormattingRules").Elements().Select(f => new FormattingRule { Name = (string)f.Attribute("Name") }));
    }

    private static void Read(XElement element, XRControl control)
    {
        foreach (XAttribute attribute in element.Attributes())
        {
            var property = control.GetType().GetProperty(attribute.Name.LocalName);
            if (property != null && property.CanWrite && property.PropertyType == typeof(string))
            { property.SetValue(control, attribute.Value); }
        }
        control.Controls.AddRange(element.Elements("Controls").Concat(element.Elements("Bands")).Elements().Select(Create));
        if (control is Band band)
        { band.SubBands.AddRange(element.Elements("SubBands").Elements().Select(Create).OfType<SubBand>()); }
        if (control is XRChart chart)
        { chart.Series.AddRange(element.Elements("Series").Elements().Select(s => new Series { Name = (string)s.Attribute("Name") })); }
    }

    private static XRControl Create(XElement element)
    {
        Type type = typeof(XRControl).Assembly.GetType("DevExpress.XtraReports.UI." + element.Name.LocalName);
        XRControl control = type != null && type.IsSubclassOf(typeof(XRControl)) ? (XRControl)Activator.CreateInstance(type) : new XRControl();
        Read(element, control);
        return control;
    }

    /// <summary>Renders the bound data into PrintingSystem.Document.</summary>
    public void CreateDocument()
    {
        DataSet document = new DataSet(string.IsNullOrEmpty(Name) ? "Report" : Name);
        Render(document);
        PrintingSystem.Document = document;
    }

    private void Render(DataSet document)
    {
        AddTable(document, DataSource, DataMember);
        Walk(Controls, document);
    }

    private static void Walk(IEnumerable<XRControl> controls, DataSet document)
    {
        foreach (XRControl control in controls)
        {
            if (control is DetailReportBand detailReportBand)
            { AddTable(document, detailReportBand.DataSource, detailReportBand.DataMember); }
            if (control is XRSubreport { ReportSource: not null } subreport)
            { subreport.ReportSource.Render(document); }
            Walk(control.Controls, document);
            if (control is Band band)
            { Walk(band.SubBands, document); }
        }
    }

    // A data set without a data member gives its first table.
    private static void AddTable(DataSet document, object dataSource, string dataMember)
    {
        DataTable table = dataSource as DataTable;
        if (dataSource is DataSet dataSet && dataSet.Tables.Count > 0)
        { table = string.IsNullOrEmpty(dataMember) ? dataSet.Tables[0] : dataSet.Tables[dataMember]; }
        if (table == null)
        { return; }

        DataTable copy = table.Copy();
        copy.TableName = table.TableName;
        for (int i = 1; document.Tables.Contains(copy.TableName); i++)
        { copy.TableName = table.TableName + i; }
        document.Tables.Add(copy);
    }

    private DataSet Document()
    {
        if (PrintingSystem.Document == null)
        { CreateDocument(); }
        return PrintingSystem.Document;
    }

    public void ExportToCsv(Stream stream, CsvExportOptions options) => DocumentExport.Csv(Document(), stream, options.Separator);
    public void ExportToXlsx(Stream stream) => DocumentExport.Xlsx(Document(), stream);
    // No served library writes the old binary XLS format, so XLS gets the XLSX bytes.
    public void ExportToXls(Stream stream) => DocumentExport.Xlsx(Document(), stream);
    public void ExportToDocx(Stream stream) => DocumentExport.Docx(Document(), stream);
    public void ExportToPdf(Stream stream) => DocumentExport.Pdf(Document(), stream);
}
