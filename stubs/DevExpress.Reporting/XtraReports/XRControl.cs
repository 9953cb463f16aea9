// Stand-in for DevExpress XtraReports (no registry serves it): the controls and bands a layout holds.
using DevExpress.XtraCharts;

namespace DevExpress.XtraReports.UI;

/// <summary>
/// These are plain data holders: a name and child controls, sub-bands on bands, and a source and
/// member on bound controls, with no layout or binding behaviour of their own.
/// </summary>
public class XRControl
{
    public string Name { get; set; }
    public List<XRControl> Controls { get; } = new();
}

public class Band : XRControl
{
    public List<SubBand> SubBands { get; } = new();
}

public class SubBand : XRControl { }
public class TopMarginBand : Band { }
public class BottomMarginBand : Band { }
public class ReportHeaderBand : Band { }
public class ReportFooterBand : Band { }
public class GroupHeaderBand : Band { }
public class GroupFooterBand : Band { }
public class DetailBand : Band { }

/// <summary>A band whose Controls are bands, bound to a table of its own.</summary>
public class DetailReportBand : Band
{
    public object DataSource { get; set; }
    public string DataMember { get; set; }
}

public class XRSubreport : XRControl
{
    public XtraReport ReportSource { get; set; }
}

public class XRPivotGrid : XRControl
{
    public object DataSource { get; set; }
    public string DataMember { get; set; }
}

public class XRCrossTab : XRControl
{
    public object DataSource { get; set; }
    public string DataMember { get; set; }
}

public class XRChart : XRControl
{
    public object DataSource { get; set; }
    public List<Series> Series { get; } = new();
}

public class CalculatedField
{
    public string Name { get; set; }
    public object DataSource { get; set; }
}

public class FormattingRule
{
    public string Name { get; set; }
    public object DataSource { get; set; }
}
