/*
 * Holds the definition of a report view as one settable property bag: source tables and links,
 * fields and expressions, filtering, grouping and sorting, two chart configurations, export, gauge
 * and map options, parameters, VoV settings and layout data kept in MemoryStreams. The constructor
 * gives most members a non-null default, so a fresh ViewInfo can have its lists enumerated and its
 * strings read without null checks. Views can nest through VoVJobs. FinishedReportStream turns the
 * stored report pieces back into a readable UTF-8 stream. The small classes at the end hold the
 * measure, VoV and summary entries that ViewInfo references.
 */
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.TreeList;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NorvaVel.Reports.Core.Models.Tables;
using System.Linq;
using System.Text;
using System.Data;
using System;
using NorvaVel.Reports.Core.Models.AI;


namespace NorvaVel.Reports.Core.Models.Views
{
    public class ViewInfo
    {
        /// <summary>
        /// Defaults come in three kinds: empty strings and false for most scalar options, new empty
        /// collections for the list members, and a fresh empty MemoryStream for each stream member.
        /// Members not assigned here keep their type defaults: ID, ManageMedOption, GaldeVelOption,
        /// MasterDeskList, MasterDeskSearchStrings and LoadedDataSet are null; CSGrouping,
        /// CSSorting, NativeSQL, RestoreBetweenSlides and RedactQuery are false.
        /// </summary>
        public ViewInfo()
        {
            VoVViewSettings = new VoVViewInfo();
            VoVSettings = new VoVInfo();
            AlternateDetails = new List<AlternateDVG>();
            AlternateSummary = new List<AlternateDVG>();
            ViewExpressions = new List<Expression>();
            IsVoV = false;
            ViewName = "";
            RealName = "";
            // A parameterless Version is 0.0.
            Version = new Version();
            SourceTables = new ArrayList();
            // TableCount is set on its own and is not derived from SourceTables or any table list.
            TableCount = 0;
            // EmbedExpressions is a flag and is separate from the EmbededExpressions list set
            // further down.
            EmbedExpressions = true;
            ReportFields = new List<ReportField>();
            MDSLinkedFields = new List<ReportField>();
            AdvancedFilteringOption = false;
            AdvancedFiltering = "";
            ReportTables = new List<Table>();
            VDMSourceTables = new List<Table>();
            TableLinks = new List<TableLink>();
            FormattingViewSpecific = new List<string>();
            FromStatement = "";
            HavingStatement = "";
            MDXCube = "";
            // With EmbedExpressions, these two are the only flags that start true; every other
            // bool in the class starts false.
            UseAliasInQuery = true;
            ReplaceNumericNulls = true;
            ChartType = "";
            GraphValueType = "";
            ChartOption1 = "";
            ChartOption2 = "";
            ShowTrend = false;
            ChartTitle = "";
            SortByY = false;
            ShowAvg = false;
            Animate = false;
            SmartLabels = false;
            _3D = false;
            Chart1ShowLegend = false;
            Chart1DateTime = false;
            Chart1ML1 = "";
            Chart1ML2 = "";
            Chart1ML3 = "";
            Chart1ML4 = "";
            Chart1ML5 = "";
            Chart1BollingerBands = false;
            // The second chart mirrors the first member for member, using a 2 suffix or a Chart2
            // prefix. It has both ChartValueType2 and GraphValueType2, and GraphValueType2 is
            // declared apart from the other chart members.
            ChartType2 = "";
            ChartValueType2 = "";
            ChartOption1_2 = "";
            ChartOption2_2 = "";
            ShowTrend2 = false;
            ChartTitle2 = "";
            GraphValueType2 = "";
            SortByY2 = false;
            ShowAvg2 = false;
            Animate2 = false;
            SmartLabels2 = false;
            _3D2 = false;
            Chart2ShowLegend = false;
            Chart2DateTime = false;
            Chart2ML1 = "";
            Chart2ML2 = "";
            Chart2ML3 = "";
            Chart2ML4 = "";
            Chart2ML5 = "";
            Chart2BollingerBands = false;
            ChartAdvanced = false;
            ExportTitle = "";
            ExportSubTitle1 = "";
            ExportSubTitle2 = "";
            ExportImage = "";
            ExportImageXAxis = "";
            ExportImageYAxis = "";
            ExportImageHeight = 0;
            ExportImageWidth = 0;
            ExportTitleLocation = "";
            ExportFirstRow = "";
            ExportAlternateRowColor = false;
            DateGroupingOptions = "";
            DateGroupingIndex = 0;
            DaysBucketGrouping = "";
            SummaryOnlyView = false;
            SelectDistinct = false;
            AdvancedDetails = "";
            UseAdvancedQuery = false;
            AutoDetectAceDataTypes = false;
            VDMNotes = "";
            GaugeValue = "";
            GaugeAggregate = "";
            GaugeTotal = false;
            CityLocation = "";
            StateLocation = "";
            ShowDetail = false;
            MapType = "";
            MapState = "";
            Value = "";
            // FinishedReportDatatable and DefaultControl both start as "Details".
            FinishedReportDatatable = "Details";
            SummaryPivotTable = false;
            ExpandableGroups = false;
            DefaultControl = "Details";
            Parameters = new List<Parameter>();
            // Starts at 1 rather than 0, so a fresh view reports one parameter page even though
            // Parameters is empty.
            NumberOfParameterPages = 1;
            // Every new ViewInfo allocates thirteen empty MemoryStreams (ten here, three MDX ones
            // below). Nothing in this class writes to them; they are replaced through their
            // setters.
            DVGDetails = new MemoryStream();
            DVGSummary = new MemoryStream();
            FilterInfo = new MemoryStream();
            GroupInfo = new MemoryStream();
            SummaryInfo = new MemoryStream();
            SortingInfo = new MemoryStream();
            TableInfo = new MemoryStream();
            ChartInfo = new MemoryStream();
            GaugeInfo = new MemoryStream();
            PivotInfo = new MemoryStream();
            FinishedReport = new ArrayList();
            Visualize = new ArrayList();
            GroupBy = new List<string>();
            HiddenColumns = new ArrayList();
            HiddenSummaryColumns = new ArrayList();
            SavedParameters = new List<string>();
            VariableFilters = new List<VariableFilter>();
            // An empty DataTable with no columns, not null, whereas LoadedDataSet stays null.
            SavedDetailData = new DataTable();
            EmbededExpressions = new ArrayList();
            VoVGroupLevel = 0;
            VoVOption = "";
            VoVJobs = new List<ViewInfo>();
            VoVColumnOrder = new ArrayList();
            VoVSummaryType = "";
            ViewConnections = new List<ConnectionProfileViewModel>();
            Summary = new List<string>();
            GroupTotals = false;
            GroupTotalsInfo = new ArrayList();
            FormulaFields = new List<string>();
            INORDER = false;
            ViewConnectionList = new List<string>();
            SubReports = new List<FRSubReport>();
            SubReportLinks = new List<SubReportLink>();
            VisualizeAutoRefresh = false;
            VisualizeInterval = 10;
            VisualizeSlideShow = false;
            VisualizeSlideShowInterval = 30;
            MDXColumnInfo = new MemoryStream();
            MDXRowInfo = new MemoryStream();
            MDXMeasureInfo = new MemoryStream();
            Measures = new List<ViewMeasures>();
            NullValueText = "";
            VDMCSGroupedFieldsName = new List<VGroup>();
            VDMCSSummaryFieldsName = new List<VSummary>();
            // Default separator strings stored as settable values so a view can carry its own;
            // nothing in this class splits on them.
            MultiQuerySplitter = ";;";
            MultiQueryNameSplitter = "MQN_As";
            // Each viewer gets its own settings instance, built with its own BeltalorChatType
            // value.
            FRViewerBeltalorSettings = new BridgeitSettings(BeltalorChatType.FRViewer);
            VizViewerBeltalorSettings = new BridgeitSettings(BeltalorChatType.VizViewer);
        }
        public string ID { get; set; }
        public Version Version { get; set; }
        /// <summary>
        /// SourceTables is an untyped ArrayList, kept apart from the typed ReportTables and
        /// VDMSourceTables lists.
        /// </summary>
        public ArrayList SourceTables { get; set; }
        public int TableCount { get; set; }
        public bool EmbedExpressions { get; set; }
        public List<ReportField> ReportFields { get; set; }
        public bool AdvancedFilteringOption { get; set; }
        public string AdvancedFiltering { get; set; }
        public string ManageMedOption { get; set; }
        public string GaldeVelOption { get; set; }
        /// <summary>
        /// These lists use the Table and TableLink models. TableLink equality ignores
        /// LegacyStatement and Operand, so List.Contains or Remove on TableLinks treats links that
        /// differ only there as the same link.
        /// </summary>
        public List<Table> ReportTables { get; set; }
        public List<Table> VDMSourceTables { get; set; }
        public List<TableLink> TableLinks { get; set; }
        public List<string> FormattingViewSpecific { get; set; }
        public string FromStatement { get; set; }
        public string HavingStatement { get; set; }
        public bool CSGrouping { get; set; }
        public bool CSSorting { get; set; }
        public bool ReplaceNumericNulls { get; set; }
        public string ChartType { get; set; }
        public string GraphValueType { get; set; }
        public string ChartOption1 { get; set; }
        public string ChartOption2 { get; set; }
        public bool ShowTrend { get; set; }
        public string ChartTitle { get; set; }
        public bool SortByY { get; set; }
        public bool ShowAvg { get; set; }
        public bool Animate { get; set; }
        public bool SmartLabels { get; set; }
        public bool _3D { get; set; }
        public bool Chart1ShowLegend { get; set; }
        public bool Chart1DateTime { get; set; }
        public string Chart1ML1 { get; set; }
        public string Chart1ML2 { get; set; }
        public string Chart1ML3 { get; set; }
        public string Chart1ML4 { get; set; }
        public string Chart1ML5 { get; set; }
        public bool Chart1BollingerBands { get; set; }
        public string ChartType2 { get; set; }
        public string ChartValueType2 { get; set; }
        public string ChartOption1_2 { get; set; }
        public string ChartOption2_2 { get; set; }
        public bool ShowTrend2 { get; set; }
        public string ChartTitle2 { get; set; }
        public bool SortByY2 { get; set; }
        public bool ShowAvg2 { get; set; }
        public bool Animate2 { get; set; }
        public bool SmartLabels2 { get; set; }
        public bool _3D2 { get; set; }
        public bool Chart2ShowLegend { get; set; }
        public bool Chart2DateTime { get; set; }
        public string Chart2ML1 { get; set; }
        public string Chart2ML2 { get; set; }
        public string Chart2ML3 { get; set; }
        public string Chart2ML4 { get; set; }
        public string Chart2ML5 { get; set; }
        public bool Chart2BollingerBands { get; set; }
        public bool ChartAdvanced { get; set; }
        public string ExportTitle { get; set; }
        public string ExportSubTitle1 { get; set; }
        public string ExportSubTitle2 { get; set; }
        public string ExportImage { get; set; }
        public string ExportImageXAxis { get; set; }
        public string ExportImageYAxis { get; set; }
        public int ExportImageHeight { get; set; }
        public int ExportImageWidth { get; set; }
        public string ExportTitleLocation { get; set; }
        public string ExportFirstRow { get; set; }
        public bool ExportAlternateRowColor { get; set; }
        public string DateGroupingOptions { get; set; }
        public int DateGroupingIndex { get; set; }
        public string DaysBucketGrouping { get; set; }
        public bool SummaryOnlyView { get; set; }
        public bool SelectDistinct { get; set; }
        public string AdvancedDetails { get; set; }
        public bool UseAdvancedQuery { get; set; }
        public bool AutoDetectAceDataTypes { get; set; }
        public string VDMNotes { get; set; }
        public string GaugeValue { get; set; }
        public string GaugeAggregate { get; set; }
        public bool GaugeTotal { get; set; }
        /// <summary>
        /// Color is a struct, so these two hold Color.Empty rather than null until assigned; test
        /// IsEmpty to detect an unset color.
        /// </summary>
        public Color GaugeBackground { get; set; }
        public Color GaugeTitleColor { get; set; }
        public string CityLocation { get; set; }
        public string StateLocation { get; set; }
        public bool ShowDetail { get; set; }
        public string MapType { get; set; }
        public string MapState { get; set; }
        public string Value { get; set; }
        public string FinishedReportDatatable { get; set; }
        public bool SummaryPivotTable { get; set; }
        public bool ExpandableGroups { get; set; }
        public string DefaultControl { get; set; }
        public List<Parameter> Parameters { get; set; }
        public int NumberOfParameterPages { get; set; }
        /// <summary>
        /// The setters store the stream as given without rewinding it, so it keeps whatever
        /// position it had when assigned.
        /// </summary>
        public MemoryStream DVGDetails { get; set; }
        public MemoryStream DVGSummary { get; set; }
        public MemoryStream FilterInfo { get; set; }
        public MemoryStream GroupInfo { get; set; }
        public MemoryStream SummaryInfo { get; set; }
        public MemoryStream SortingInfo { get; set; }
        public MemoryStream TableInfo { get; set; }
        public MemoryStream ChartInfo { get; set; }
        public MemoryStream GaugeInfo { get; set; }
        public MemoryStream PivotInfo { get; set; }
        /// <summary>
        /// Pieces of the finished report text. FinishedReportStream joins them in list order, so
        /// inserting or reordering items changes the produced text.
        /// </summary>
        public ArrayList FinishedReport { get; set; }
        public string[] MasterDeskList { get; set; }
        public ArrayList MasterDeskSearchStrings { get; set; }
        /// <summary>
        /// Gets a memory stream containing the saved report table (based on the Report Designer's FinishedReport member).<br /> <br />The type of the return value is a collection of characters which must be concatinated together to build the complete report table.
        /// </summary>
        /// <value>The finished report stream.</value>
        public MemoryStream FinishedReportStream
        {
            // Builds a new stream on every read, which the caller then holds. A null or empty
            // FinishedReport gives null, not an empty stream. Example: items "ab" and "cd" become
            // the text "abcd" and a 4-byte stream at position 0.
            get
            {
                if (FinishedReport != null && FinishedReport.Count > 0)
                {
                    var concat = "";
                    // ArrayList.ToArray returns object[], so each item is turned into text with
                    // ToString, and the empty separator puts nothing between pieces.
                    var reportData = String.Join(concat, FinishedReport.ToArray());
                    // GetBytes writes no byte-order mark, so the stream holds only the encoded
                    // text.
                    var array = Encoding.UTF8.GetBytes(reportData);
                    var stream = new MemoryStream();
                    stream.Write(array, 0, array.Length);
                    // Write leaves the position at the end; rewinding lets the caller read from
                    // the start without seeking.
                    stream.Position = 0;
                    return stream;
                }
                return null;
            }
        }
        public ArrayList Visualize { get; set; }
        public List<string> GroupBy { get; set; }
        public ArrayList HiddenColumns { get; set; }
        public ArrayList HiddenSummaryColumns { get; set; }
        public string GraphValueType2 { get; set; }
        public List<string> SavedParameters { get; set; }
        public List<VariableFilter> VariableFilters { get; set; }
        public DataTable SavedDetailData { get; set; }
        public ArrayList EmbededExpressions { get; set; }
        public string ViewName { get; set; }
        public bool IsVoV { get; set; }
        public int VoVGroupLevel { get; set; }
        /// <summary>
        /// This VoVOption starts as an empty string, while VoVSettings.VoVOption starts as
        /// "BuildDataSet"; the two are separate values.
        /// </summary>
        public string VoVOption { get; set; }
        /// <summary>
        /// A ViewInfo can hold other ViewInfo instances here. The constructor only creates the
        /// empty list, so building a ViewInfo does not build any child views.
        /// </summary>
        public List<ViewInfo> VoVJobs { get; set; }
        public ArrayList VoVColumnOrder { get; set; }
        public List<ConnectionProfileViewModel> ViewConnections { get; set; }
        public string VoVSummaryType { get; set; }
        public List<string> Summary { get; set; }
        public bool GroupTotals { get; set; }
        public ArrayList GroupTotalsInfo { get; set; }
        public List<string> FormulaFields { get; set; }
        public List<Expression> ViewExpressions { get; set; }
        public bool INORDER { get; set; }
        public List<string> ViewConnectionList { get; set; }
        public List<FRSubReport> SubReports { get; set; }
        public List<SubReportLink> SubReportLinks { get; set; }
        public List<AlternateDVG> AlternateDetails { get; set; }
        public List<AlternateDVG> AlternateSummary { get; set; }
        public VoVInfo VoVSettings { get; set; }
        public VoVViewInfo VoVViewSettings { get; set; }
        public string RealName { get; set; }
        public List<ReportField> MDSLinkedFields { get; set; }
        public bool VisualizeAutoRefresh { get; set; }
        public int VisualizeInterval { get; set; }
        public bool UseAliasInQuery { get; set; }
        public bool NativeSQL { get; set; }
        public bool VisualizeSlideShow { get; set; }
        public int VisualizeSlideShowInterval { get; set; }
        public bool RestoreBetweenSlides { get; set; }
        public MemoryStream MDXColumnInfo { get; set; }
        public MemoryStream MDXRowInfo { get; set; }
        public MemoryStream MDXMeasureInfo { get; set; }
        public string MDXCube { get; set; }
        public List<ViewMeasures> Measures { get; set; }
        public string NullValueText { get; set; }
        public DataSet LoadedDataSet { get; set; }
        public List<VGroup> VDMCSGroupedFieldsName { get; set; }
        public List<VSummary> VDMCSSummaryFieldsName { get; set; }
        public bool RedactQuery { get; set; }
        public string MultiQuerySplitter { get; set; }
        public string MultiQueryNameSplitter { get; set; }
        public BridgeitSettings FRViewerBeltalorSettings { get; set; }
        public BridgeitSettings VizViewerBeltalorSettings { get; set; }
    }

    public class ViewMeasures
    {
        public string Name { get; set; }
        public int Datatype { get; set; }
    }

    public class VoVInfo
    {
        /// <summary>
        /// Only VoVOption gets an explicit default; UnionAll and MergeColumns start false.
        /// </summary>
        public VoVInfo()
        {
            VoVOption = "BuildDataSet";
        }
        public string VoVOption { get; set; }

        public bool UnionAll { get; set; }

        public bool MergeColumns { get; set; }
    }

    public class VoVViewInfo
    {
        /// <summary>
        /// Sets three of the four strings to empty, but leaves ViewName null, so code comparing or
        /// trimming it has to allow for null.
        /// </summary>
        public VoVViewInfo()
        {
            Connection = "";
            Type = "";
            ViewPath = "";
        }
        public string Connection { get; set; }
        public string Type { get; set; }
        public string ViewPath { get; set; }
        public string ViewName { get; set; }
    }

    /// <summary>
    /// One entry of ViewInfo.VDMCSSummaryFieldsName. The class has no constructor, so all four
    /// strings start null.
    /// </summary>
    public class VSummary
    {
        public string Value { get; set; }
        public string SelectedFunction { get; set; }
        public string ReturnedName { get; set; }
        public string ColumnName { get; set; }
    }
}
