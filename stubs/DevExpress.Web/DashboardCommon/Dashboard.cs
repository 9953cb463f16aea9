// Stand-in for the DevExpress dashboard model (no registry serves it): reads and rewrites the dashboard layout XML (Title Text, Parameters/Parameter Name and Value).
using System.Xml.Linq;

namespace DevExpress.DashboardCommon;

public class Dashboard
{
    XDocument layout = new XDocument(new XElement("Dashboard"));

    public List<DashboardParameter> Parameters { get; private set; } = new List<DashboardParameter>();

    public DashboardTitle Title => new DashboardTitle(layout.Root.Element("Title"));

    public void LoadFromXDocument(XDocument document)
    {
        layout = new XDocument(document);
        Parameters = (layout.Root.Element("Parameters")?.Elements("Parameter") ?? Enumerable.Empty<XElement>())
            .Select(element => new DashboardParameter(element))
            .ToList();
    }

    public XDocument SaveToXDocument()
    {
        return new XDocument(layout);
    }
}

/// <summary>
/// A Parameters/Parameter element of the layout: setting Value writes its Value attribute.
/// </summary>
public class DashboardParameter
{
    readonly XElement element;

    internal DashboardParameter(XElement element)
    {
        this.element = element;
    }

    public string Name => (string)element.Attribute("Name");

    public object Value
    {
        get => (string)element.Attribute("Value");
        set => element.SetAttributeValue("Value", value);
    }
}

public class DashboardTitle
{
    readonly XElement element;

    internal DashboardTitle(XElement element)
    {
        this.element = element;
    }

    /// <summary>
    /// The Text attribute of the layout's Title element; empty when the layout has none.
    /// </summary>
    public string Text => (string)element?.Attribute("Text") ?? string.Empty;
}
