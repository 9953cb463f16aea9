// Stand-in for a DevExpress rich-edit type (no registry serves it): imported with `using static` by VisualizeController, which uses none of its members.
namespace DevExpress.XtraRichEdit.Export.Rtf;

public static class RtfExportSectionMarks
{
}
