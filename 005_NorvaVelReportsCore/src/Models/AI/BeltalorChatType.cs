namespace NorvaVel.Reports.Core.Models.AI;

/// <summary>
/// Beltalor is 0, which is the default value.
/// </summary>
public enum BeltalorChatType
{
    Beltalor,
    ReportBuilder,
    FRViewer,
    VizViewer,
    FRDesigner,
    VizDesigner,
    Analysis
}
