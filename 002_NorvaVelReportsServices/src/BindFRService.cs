/*
 * Binds a DevExpress report, and every subreport, pivot grid, cross tab and chart found inside it,
 * to one DataSet, and copies the view's parameter values into the report parameters with matching
 * names. BindReport works in a fixed order: parameters first, then formatting rules and calculated
 * fields, then a walk over the top-level bands, and last the report's own DataSource and
 * DataMember, chosen by viewInfo.FinishedReportDatatable. Each XRSubreport found on the walk goes
 * to SetSR. SetSR builds a new XtraReport from a stored layout, found through a SubReportLink, and
 * binds it by the same table name. Errors raised while binding detail report bands or charts are
 * logged with the user id taken in the constructor, and binding then goes on.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Views;
using DevExpress.XtraReports.UI;
using DevExpress.XtraCharts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Linq;
using DevExpress.XtraReports.Parameters;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// BindReport changes the XtraReport passed in and returns that same object. The fields are set
    /// only in the constructor.
    /// </summary>
    public class BindFRService : IBindFRService
    {
        /// <summary>
        /// Every catch block logs through this logger, each with its own trailing number from 102
        /// to 108.
        /// </summary>
        private readonly ILogger<BindFRService> logger;
        private readonly IHttpContextAccessor httpContext;
        /// <summary>
        /// Read once, from the user of the request that is current when the service is built. It is
        /// null when there is no HttpContext, no user or no NameIdentifier claim.
        /// </summary>
        private string? currentUserId;

        public BindFRService(ILogger<BindFRService> logger, IHttpContextAccessor httpContext)
        {
            this.logger = logger;
            this.httpContext = httpContext;
            // The null-conditional chain leaves the id null instead of throwing when no request
            // context exists.
            currentUserId = httpContext?.HttpContext?.User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        }

        /// <summary>
        /// Reads dataSet and viewInfo, and only changes report, except that null view parameter
        /// values are set to an empty string in viewInfo itself. The DataSource and DataMember of
        /// the report are set last, so they do not depend on how the bands were bound.
        /// </summary>
        public XtraReport BindReport(XtraReport report, DataSet dataSet, ViewInfo viewInfo)
        {
            #region Bind Parameters
            // Compares every report parameter with every view parameter and does not break on a
            // match, so if two view parameters match one report parameter, the later one's value
            // stays. For example, report parameter "ViewParameter_Region" matches view parameter
            // "?Region", because the prefix is removed from one name and every "?" from the other.
            // Replace removes these texts wherever they occur in the name, not only at the start.
            for (int x = 0; x <= report.Parameters.Count-1; x++)
            {
                for (int i = 0; i <= viewInfo.Parameters.Count-1; i++)
                {
                    if (report.Parameters[x].Name.Replace("ViewParameter_", "") == viewInfo.Parameters[i].Name.Replace("?", ""))
                    {
                        // Without this, the Replace calls below would be called on a null value.
                        // The empty string is written back into viewInfo, so the caller sees the
                        // change.
                        if (viewInfo.Parameters[i].Value == null)
                        {viewInfo.Parameters[i].Value = "";}

                            // For "None", "String" and "DateTime", ObjectIdentifier is removed
                            // from every place it occurs in the value. For example, an identifier
                            // "'" turns "'North'" into "North". A null ObjectIdentifier passes the
                            // != "" test, and string.Replace throws on a null old value, so these
                            // types need a non-null identifier. In all cases the value stays a
                            // string and is never parsed.
                            switch (viewInfo.Parameters[i].DataType)
                            {
                                case "None":
                                    if (viewInfo.Parameters[i].ObjectIdentifier != "")
                                    { report.Parameters[x].Value = viewInfo.Parameters[i].Value.Replace(viewInfo.Parameters[i].ObjectIdentifier, ""); }
                                    else { report.Parameters[x].Value = viewInfo.Parameters[i].Value; }
                                    break;
                                case "String":
                                    if (viewInfo.Parameters[i].ObjectIdentifier != "")
                                    { report.Parameters[x].Value = viewInfo.Parameters[i].Value.Replace(viewInfo.Parameters[i].ObjectIdentifier, ""); }
                                    else { report.Parameters[x].Value = viewInfo.Parameters[i].Value; }
                                    break;
                                case "DateTime":
                                    if (viewInfo.Parameters[i].ObjectIdentifier != "")
                                    { report.Parameters[x].Value = viewInfo.Parameters[i].Value.Replace(viewInfo.Parameters[i].ObjectIdentifier, ""); }
                                    else { report.Parameters[x].Value = viewInfo.Parameters[i].Value; }
                                    break;
                                // "Decimal", "Integer" and any other type name copy the value as
                                // it is, with no identifier removed and no conversion.
                                case "Decimal":
                                    report.Parameters[x].Value = viewInfo.Parameters[i].Value;
                                    break;
                                case "Integer":
                                    report.Parameters[x].Value = viewInfo.Parameters[i].Value;
                                    break;
                                default:
                                    report.Parameters[x].Value = viewInfo.Parameters[i].Value;
                                    break;
                            }
                    }
                }
            }
            #endregion
            #region Bind Formatting
            // Each formatting rule gets the whole DataSet as its source. No DataMember is set
            // here.
            for (int i = 0; i <= report.FormattingRuleSheet.Count-1; i++)
            { report.FormattingRuleSheet[i].DataSource = dataSet; }
            #endregion
            #region Bind Calculated Fields
            // Calculated fields are bound before the bands, as in SetSR.
            for (int i = 0; i <= report.CalculatedFields.Count-1; i++)
            { report.CalculatedFields[i].DataSource = dataSet; }
            #endregion
            #region Bind Controls
            // An XtraReport's Controls are its top-level bands. The checks below compare exact
            // types with Equals, so a subclass of any listed band type matches none of the
            // branches.
            for (int i = 0; i <= report.Controls.Count-1; i++)
            {
                Type type = report.Controls[i].GetType();

                // In the plain band types, only direct child controls are inspected. The
                // DetailBand branch below looks only at the controls of its sub bands, and there
                // it handles only subreports.
                if (type.Equals(typeof(ReportHeaderBand)) || type.Equals(typeof(BottomMarginBand)) || type.Equals(typeof(DetailBand)) || type.Equals(typeof(TopMarginBand)) || type.Equals(typeof(ReportFooterBand)) || type.Equals(typeof(GroupHeaderBand)) || type.Equals(typeof(GroupFooterBand)))
                {
                    if (type.Equals(typeof(DetailBand)))
                    {
                        // The DetailBand's own controls are not scanned. Pivot grids and cross
                        // tabs in its sub bands keep whatever data source they already have.
                        DetailBand detailBand = (DetailBand)report.Controls[i];
                        for (int x = 0; x <= detailBand.SubBands.Count-1; x++)
                        {
                            #region Bind SubReports

                            for (int y = 0; y <= detailBand.SubBands[x].Controls.Count-1; y++)
                            {
                                if (detailBand.SubBands[x].Controls[y].GetType().Equals(typeof(XRSubreport)))
                                { SetSR((XRSubreport)detailBand.SubBands[x].Controls[y], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }
                            }
                            #endregion
                        }
                    }
                    else if (type.Equals(typeof(ReportHeaderBand)))
                    {
                        // Each of these band branches scans one level deep. Subreports go to
                        // SetSR, and pivot grids and cross tabs get the whole DataSet with no
                        // DataMember set.
                        ReportHeaderBand reportHeader = (ReportHeaderBand)report.Controls[i];
                        for (int x = 0; x <= reportHeader.Controls.Count-1; x++)
                        {
                            Type t1 = reportHeader.Controls[x].GetType();

                            // These three checks are separate ifs, but a control's exact type can
                            // match only one of them.
                            if (t1.Equals(typeof(XRSubreport)))
                            { SetSR((XRSubreport)reportHeader.Controls[x], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }

                            if (t1.Equals(typeof(XRPivotGrid)))
                            { ((XRPivotGrid)reportHeader.Controls[x]).DataSource = dataSet; }

                            if (t1.Equals(typeof(XRCrossTab)))
                            { ((XRCrossTab)reportHeader.Controls[x]).DataSource = dataSet; }
                        }
                    }
                    else if (type.Equals(typeof(BottomMarginBand)))
                    {
                        // Same one-level scan as the report header branch, for the bottom margin
                        // band.
                        BottomMarginBand topMarginBand = (BottomMarginBand)report.Controls[i];
                        for (int x = 0; x <= topMarginBand.Controls.Count-1; x++)
                        {
                            Type t1 = topMarginBand.Controls[x].GetType();

                            if (t1.Equals(typeof(XRSubreport)))
                            { SetSR((XRSubreport)topMarginBand.Controls[x], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }

                            if (t1.Equals(typeof(XRPivotGrid)))
                            { ((XRPivotGrid)topMarginBand.Controls[x]).DataSource = dataSet; }

                            if (t1.Equals(typeof(XRCrossTab)))
                            { ((XRCrossTab)topMarginBand.Controls[x]).DataSource = dataSet; }
                        }
                    }
                    else if (type.Equals(typeof(ReportFooterBand)))
                    {
                        // Same one-level scan as the report header branch, for the report footer.
                        ReportFooterBand reportFooterBand = (ReportFooterBand)report.Controls[i];
                        for (int x = 0; x <= reportFooterBand.Controls.Count-1; x++)
                        {
                            Type t1 = reportFooterBand.Controls[x].GetType();

                            if (t1.Equals(typeof(XRSubreport)))
                            { SetSR((XRSubreport)reportFooterBand.Controls[x], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }

                            if (t1.Equals(typeof(XRPivotGrid)))
                            { ((XRPivotGrid)reportFooterBand.Controls[x]).DataSource = dataSet; }

                            if (t1.Equals(typeof(XRCrossTab)))
                            { ((XRCrossTab)reportFooterBand.Controls[x]).DataSource = dataSet; }
                        }
                    }
                    else if (type.Equals(typeof(GroupHeaderBand)))
                    {
                        // Same one-level scan as the report header branch, for a group header.
                        GroupHeaderBand groupHeaderBand = (GroupHeaderBand)report.Controls[i];
                        for (int x = 0; x <= groupHeaderBand.Controls.Count-1; x++)
                        {
                            Type t1 = groupHeaderBand.Controls[x].GetType();

                            if (t1.Equals(typeof(XRSubreport)))
                            { SetSR((XRSubreport)groupHeaderBand.Controls[x], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }

                            if (t1.Equals(typeof(XRPivotGrid)))
                            { ((XRPivotGrid)groupHeaderBand.Controls[x]).DataSource = dataSet; }

                            if (t1.Equals(typeof(XRCrossTab)))
                            { ((XRCrossTab)groupHeaderBand.Controls[x]).DataSource = dataSet; }
                        }
                    }
                    else if (type.Equals(typeof(GroupFooterBand)))
                    {
                        // Same one-level scan as the report header branch, for a group footer.
                        GroupFooterBand groupFooterBand = (GroupFooterBand)report.Controls[i];
                        for (int x = 0; x <= groupFooterBand.Controls.Count-1; x++)
                        {
                            Type t1 = groupFooterBand.Controls[x].GetType();

                            if (t1.Equals(typeof(XRSubreport)))
                            { SetSR((XRSubreport)groupFooterBand.Controls[x], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }

                            if (t1.Equals(typeof(XRPivotGrid)))
                            { ((XRPivotGrid)groupFooterBand.Controls[x]).DataSource = dataSet; }

                            if (t1.Equals(typeof(XRCrossTab)))
                            { ((XRCrossTab)groupFooterBand.Controls[x]).DataSource = dataSet; }
                        }
                    }
                    else if (type.Equals(typeof(TopMarginBand)))
                    {
                        // Same one-level scan as the report header branch, for the top margin
                        // band.
                        TopMarginBand topMarginBand = (TopMarginBand)report.Controls[i];
                        for (int x = 0; x <= topMarginBand.Controls.Count-1; x++)
                        {
                            Type t1 = topMarginBand.Controls[x].GetType();

                            if (t1.Equals(typeof(XRSubreport)))
                            { SetSR((XRSubreport)topMarginBand.Controls[x], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }

                            if (t1.Equals(typeof(XRPivotGrid)))
                            { ((XRPivotGrid)topMarginBand.Controls[x]).DataSource = dataSet; }

                            if (t1.Equals(typeof(XRCrossTab)))
                            { ((XRCrossTab)topMarginBand.Controls[x]).DataSource = dataSet; }
                        }
                    }
                }
                else if (type.Equals(typeof(DetailReportBand)))
                {
                    #region Bind SubReports
                    // The children of a DetailReportBand are bands. Only the listed band types are
                    // inspected, so a DetailReportBand nested inside one is skipped along with its
                    // contents.
                    for (int x = 0; x <= report.Controls[i].Controls.Count-1; x++)
                    {
                        Type type1 = report.Controls[i].Controls[x].GetType();

                        if (type1.Equals(typeof(ReportHeaderBand)) || type1.Equals(typeof(BottomMarginBand)) || type1.Equals(typeof(DetailBand)) || type1.Equals(typeof(TopMarginBand)) || type1.Equals(typeof(ReportFooterBand)) || type1.Equals(typeof(GroupHeaderBand)) || type1.Equals(typeof(GroupFooterBand)))
                        {
                            // Direct controls of the inner band get the same handling as in the
                            // top-level branches.
                            for (int y = 0; y <= report.Controls[i].Controls[x].Controls.Count-1; y++)
                            {
                                Type type2 = report.Controls[i].Controls[x].Controls[y].GetType();

                                if (type2.Equals(typeof(XRSubreport)))
                                { SetSR((XRSubreport)report.Controls[i].Controls[x].Controls[y], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }
                                if (type2.Equals(typeof(XRPivotGrid)))
                                { ((XRPivotGrid)report.Controls[i].Controls[x].Controls[y]).DataSource = dataSet; }
                                if (type2.Equals(typeof(XRCrossTab)))
                                { ((XRCrossTab)report.Controls[i].Controls[x].Controls[y]).DataSource = dataSet; }
                            }

                            // This cast cannot fail, because the type check above accepts only
                            // band types. Controls in the band's sub bands are then handled the
                            // same way as its direct controls.
                            Band band = (Band)report.Controls[i].Controls[x];
                            for (int j = 0; j <= band.SubBands.Count-1; j++)
                            {
                                for (int k = 0; k < band.SubBands[j].Controls.Count; k++)
                                {
                                    Type type3 = band.SubBands[j].Controls[k].GetType();
                                    if (type3.Equals(typeof(XRSubreport)))
                                    { SetSR((XRSubreport)band.SubBands[j].Controls[k], viewInfo.FinishedReportDatatable, viewInfo, dataSet); }
                                    if (type3.Equals(typeof(XRPivotGrid)))
                                    { ((XRPivotGrid)band.SubBands[j].Controls[k]).DataSource = dataSet; }
                                    if (type3.Equals(typeof(XRCrossTab)))
                                    { ((XRCrossTab)band.SubBands[j].Controls[k]).DataSource = dataSet; }
                                }
                            }
                        }
                    }
                    #endregion

                    #region Bind Datasets
                    // The DataSource is set after the band's children have been bound. Its
                    // DataMember is not changed here. A failure is logged with number 102 and the
                    // loop goes on to the next top-level band.
                    DetailReportBand detailReportBand = (DetailReportBand)report.Controls[i];
                    try
                    { detailReportBand.DataSource = dataSet; }
                    catch (Exception e)
                    { logger.LogApplication("Error : BindFRService | Error binding Detail Report Band: " + e.Message + (e.InnerException != null ? ": " + e.InnerException.Message : ""), "Executions", "Error", currentUserId, 0, null, 102); }
                    #endregion
                }
            }
            #endregion
            #region Bind Report Datasource
            // Only "Details" and "Summary" name a table that the report itself binds to. Any other
            // value, such as "Multi", clears the report's source, so data reaches the page only
            // through the detail report bands, subreports, pivot grids and cross tabs bound above.
            if (viewInfo.FinishedReportDatatable == "Details" || viewInfo.FinishedReportDatatable == "Summary")
            {
                report.DataSource = dataSet;
                report.DataMember = viewInfo.FinishedReportDatatable;
            }
            else
            {
                report.DataSource = null;
                report.DataMember = "";
            }
            #endregion

            // The returned object is the same instance that was passed in.
            return report;
        }

        /// <summary>
        /// type is viewInfo.FinishedReportDatatable and decides how the loaded subreport is bound.
        /// Report is the subreport control in the main layout; its Name is the key used to find the
        /// layout.
        /// </summary>
        private void SetSR(XRSubreport Report, string type, ViewInfo CurrentReport, DataSet dataSet)
        {
            #region Bind Subreport
            #region Bind Report
            // If no layout is loaded below, this empty report still becomes the ReportSource.
            XtraReport localXrSubreport = new XtraReport();
            SubReportLink subReportLink = new SubReportLink();
            // Takes the first link whose SubReport equals the control's name. If none matches,
            // subReportLink stays a new, unfilled instance.
            for (int i = 0; i <= CurrentReport.SubReportLinks.Count-1; i++)
            {
                if (CurrentReport.SubReportLinks[i].SubReport == Report.Name)
                {
                    subReportLink = CurrentReport.SubReportLinks[i];
                    break;
                }
            }
            for (int i = 0; i <= CurrentReport.SubReports.Count-1; i++)
            {
                // The first test is true only if a matching link was found. The second picks the
                // stored subreport named by the link's Report value. Entries with an empty Report
                // collection are skipped. The single & evaluates both of its operands, which has
                // no side effect here.
                if (Report.Name == subReportLink.SubReport & CurrentReport.SubReports[i].Name == subReportLink.Report && CurrentReport.SubReports[i].Report.Count > 0)
                {
                    #region Load XtraReport from XML
                    // Create a byte array with XML encoded report.
                    var byteArray = CurrentReport.SubReports[i].Report;
                    // The stored layout is a collection of objects. The text form of each element
                    // is joined in order to rebuild the XML text, and null elements add nothing.
                    string json = "";
                    foreach (object b in byteArray)
                    { json = json + b?.ToString(); }

                    // The rebuilt text is encoded as UTF-8 so the layout loader can read it from a
                    // stream.
                    byte[] array = Encoding.UTF8.GetBytes(json);
                    // Create an input stream as an argument of the object.
                    MemoryStream memoryStream = new MemoryStream();
                    memoryStream.Write(array, 0, array.Length);
                    // Write leaves the stream position at the end. Without this reset, the loader
                    // would start reading after the last byte.
                    memoryStream.Position = 0;
                    // Create an instance of the object.
                    localXrSubreport.LoadLayoutFromXml(memoryStream, false);
                    #endregion
                }
            }
            // Runs whether or not a layout was loaded; with no layout, there are no fields and the
            // loop does nothing.
            for (int i = 0; i <= localXrSubreport.CalculatedFields.Count-1; i++)
            { localXrSubreport.CalculatedFields[i].DataSource = dataSet; }
            #endregion

            #region Bind
            // Unlike BindReport, the checks below use is, so subclasses of DetailReportBand,
            // XRChart, XRPivotGrid and XRCrossTab also match.
            switch (type)
            {
                // The subreport binds to the "Details" table. Every band is then scanned one level
                // deep. Detail report bands get the DataSet, charts and each of their series get
                // the DataSet, and pivot grids and cross tabs are fixed to the "Details" member.
                case "Details":
                    localXrSubreport.DataSource = dataSet;
                    localXrSubreport.DataMember = type;
                    for (int i = 0; i <= localXrSubreport.Bands.Count-1; i++)
                    {
                        if (localXrSubreport.Bands[i] is DetailReportBand)
                        {
                            // A failure here is logged with number 103, and the scan still goes on
                            // to the band's controls.
                            DetailReportBand detailReportBand = (DetailReportBand)localXrSubreport.Bands[i];
                            try
                            { detailReportBand.DataSource = dataSet; }
                            catch (Exception e)
                            { logger.LogApplication("Error : BindFRService | Error binding Detail Report Band: " + e.Message + (e.InnerException != null ? ": " + e.InnerException.Message : ""), "Executions", "Error", currentUserId, 0, null, 103); }
                        }

                        for (int j = 0; j <= localXrSubreport.Bands[i].Controls.Count-1; j++)
                        {
                            if (localXrSubreport.Bands[i].Controls[j] is XRChart)
                            {
                                // Each chart has its own try block, so one failing chart (logged
                                // with number 104) does not stop the controls after it.
                                try
                                {
                                    XRChart chart = (XRChart)localXrSubreport.Bands[i].Controls[j];
                                    chart.DataSource = dataSet;
                                    for (int k = 0; k <= chart.Series.Count-1; k++)
                                    { chart.Series[k].DataSource = dataSet; }
                                }
                                catch (Exception ex)
                                { logger.LogApplication("Error : BindFRService | Error binding Chart: " + ex.Message + (ex.InnerException != null ? ": " + ex.InnerException.Message : ""), "Executions", "Error", currentUserId, 0, null, 104); }
                            }
                            if (localXrSubreport.Bands[i].Controls[j] is XRPivotGrid)
                            {
                                XRPivotGrid pivotGrid = (XRPivotGrid)localXrSubreport.Bands[i].Controls[j];
                                pivotGrid.DataSource = dataSet;
                                // The member is a fixed name here, not the type argument, although
                                // inside this case the two are equal.
                                pivotGrid.DataMember = "Details";
                            }
                            if (localXrSubreport.Bands[i].Controls[j] is XRCrossTab)
                            {
                                XRCrossTab crossTab = (XRCrossTab)localXrSubreport.Bands[i].Controls[j];
                                crossTab.DataSource = dataSet;
                                crossTab.DataMember = "Details";
                            }
                        }
                    }
                    break;
                // Same steps as "Details", with "Summary" as the member and numbers 105 and 106
                // for logged errors.
                case "Summary":
                    localXrSubreport.DataSource = dataSet;
                    localXrSubreport.DataMember = type;
                    for (int i = 0; i <= localXrSubreport.Bands.Count-1; i++)
                    {
                        if (localXrSubreport.Bands[i] is DetailReportBand)
                        {
                            DetailReportBand detailReportBand = (DetailReportBand)localXrSubreport.Bands[i];
                            try
                            { detailReportBand.DataSource = dataSet; }
                            catch (Exception e)
                            { logger.LogApplication("Error : BindFRService | Error binding Detail Report Band: " + e.Message + (e.InnerException != null ? ": " + e.InnerException.Message : ""), "Executions", "Error", currentUserId, 0, null, 105); }
                        }

                        for (int j = 0; j <= localXrSubreport.Bands[i].Controls.Count-1; j++)
                        {
                            if (localXrSubreport.Bands[i].Controls[j] is XRChart)
                            {
                                try
                                {
                                    XRChart chart = (XRChart)localXrSubreport.Bands[i].Controls[j];
                                    chart.DataSource = dataSet;
                                    for (int k = 0; k <= chart.Series.Count-1; k++)
                                    { chart.Series[k].DataSource = dataSet; }
                                }
                                catch (Exception ex)
                                { logger.LogApplication("Error : BindFRService | Error binding Chart: " + ex.Message + (ex.InnerException != null ? ": " + ex.InnerException.Message : ""), "Executions", "Error", currentUserId, 0, null, 106); }
                            }

                            if (localXrSubreport.Bands[i].Controls[j] is XRPivotGrid)
                            {
                                XRPivotGrid pivotGrid = (XRPivotGrid)localXrSubreport.Bands[i].Controls[j];
                                pivotGrid.DataSource = dataSet;
                                // Fixed to the "Summary" member, as the "Details" case is fixed to
                                // its own.
                                pivotGrid.DataMember = "Summary";
                            }

                            if (localXrSubreport.Bands[i].Controls[j] is XRCrossTab)
                            {
                                XRCrossTab crossTab = (XRCrossTab)localXrSubreport.Bands[i].Controls[j];
                                crossTab.DataSource = dataSet;
                                crossTab.DataMember = "Summary";
                            }
                        }
                    }
                    break;
                // The subreport gets no source of its own, and its DataMember is not changed. Only
                // detail report bands and controls nested inside band controls are bound.
                case "Multi":
                    localXrSubreport.DataSource = null;
                    for (int i = 0; i <= localXrSubreport.Bands.Count-1; i++)
                    {
                        if (localXrSubreport.Bands[i] is DetailReportBand)
                        {
                            // A failure is logged with number 107.
                            DetailReportBand detailReportBand = (DetailReportBand)localXrSubreport.Bands[i];
                            try
                            { detailReportBand.DataSource = dataSet; }
                            catch (Exception e)
                            { logger.LogApplication("Error : BindFRService | Error binding Detail Report Band: " + e.Message + (e.InnerException != null ? ": " + e.InnerException.Message : ""), "Executions", "Error", currentUserId, 0, null, 107); }
                        }

                        // Looks at the children of each band control, not at the band controls
                        // themselves. So in this case a chart, pivot grid or cross tab placed
                        // directly on a band is not bound.
                        for (int j = 0; j <= localXrSubreport.Bands[i].Controls.Count-1; j++)
                        {
                            for (int k = 0; k <= localXrSubreport.Bands[i].Controls[j].Controls.Count-1; k++)
                            {
                                // A failure on one chart is logged with number 108, and the scan
                                // goes on.
                                if (localXrSubreport.Bands[i].Controls[j].Controls[k] is XRChart)
                                {
                                    try
                                    {
                                        XRChart chart = (XRChart)localXrSubreport.Bands[i].Controls[j].Controls[k];
                                        chart.DataSource = dataSet;
                                        for (int l = 0; l <= chart.Series.Count-1; l++)
                                        { chart.Series[l].DataSource = dataSet; }
                                    }
                                    catch (Exception ex)
                                    { logger.LogApplication("Error : BindFRService | Error binding Chart: " + ex.Message + (ex.InnerException != null ? ": " + ex.InnerException.Message : ""), "Executions", "Error", currentUserId, 0, null, 108); }
                                }
                                if (localXrSubreport.Bands[i].Controls[j].Controls[k] is XRPivotGrid)
                                {
                                    XRPivotGrid pivotGrid = (XRPivotGrid)localXrSubreport.Bands[i].Controls[j].Controls[k];
                                    // No DataMember is set, so the pivot grid keeps whatever
                                    // member its layout has.
                                    pivotGrid.DataSource = dataSet;
                                }
                                if (localXrSubreport.Bands[i].Controls[j].Controls[k] is XRCrossTab)
                                {
                                    XRCrossTab crossTab = (XRCrossTab)localXrSubreport.Bands[i].Controls[j].Controls[k];
                                    // As with the pivot grid, the cross tab's DataMember stays as
                                    // loaded.
                                    crossTab.DataSource = dataSet;
                                }
                            }
                        }
                    }
                    break;
                // For any other table name, the subreport keeps its loaded layout and calculated
                // field bindings, but none of its data sources are set here.
                default: break;
            }

            // The subreport is attached after all binding, so the control shows the fully bound
            // report. Each call builds a new report, so no XtraReport is shared between subreport
            // controls.
            Report.ReportSource = localXrSubreport;
            #endregion

            #endregion
        }
    }
}
