// Stand-in for DevExpress XtraPrinting (no registry serves it): a report's rendered document and its CSV options.
// The document is a DataSet of the rendered tables; SaveDocument writes it as XML with its schema, LoadDocument reads it back.
using System.Data;

namespace DevExpress.XtraPrinting;

public class PrintingSystem
{
    public DataSet Document { get; set; }

    public void SaveDocument(Stream stream) => (Document ?? new DataSet("Report")).WriteXml(stream, XmlWriteMode.WriteSchema);

    public void LoadDocument(Stream stream)
    {
        DataSet document = new DataSet();
        document.ReadXml(stream, XmlReadMode.ReadSchema);
        Document = document;
    }
}

public class CsvExportOptions
{
    public string Separator { get; set; } = ",";
}
