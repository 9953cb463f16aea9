// Stand-in for the DevExpress object data source (no registry serves it): a named data source the project registers in an in-memory storage.
using System.Xml.Linq;

namespace DevExpress.DashboardCommon;

public class DashboardObjectDataSource
{
    readonly string name;

    public DashboardObjectDataSource(string name)
    {
        this.name = name;
    }

    public XElement SaveToXml()
    {
        return new XElement("ObjectDataSource", new XAttribute("Name", name));
    }
}
