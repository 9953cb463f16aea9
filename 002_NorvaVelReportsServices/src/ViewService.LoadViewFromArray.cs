/*
 * Rebuilds a ViewInfo from a saved view held as an ArrayList of text entries, one entry per stored
 * line. Each entry is split on "!!" and handled according to its second part. Simple entries set
 * one property and list entries append one item. Start/End marker pairs gather the entries between
 * them into UTF-8 memory streams, raw lists, a DevExpress sub-report or nested job definitions.
 * XML from the table and MDX blocks is merged into one DataSet that goes to PopulateTables once
 * the scan ends. For names ending in .VDMV or .VDMVE, each captured job block is parsed by a
 * recursive call, and any exception is logged with the last section label before the partly filled
 * result is returned.
 */
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.AI;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.Tables;
using NorvaVel.Reports.Core.Models.Views;

using DevExpress.XtraReports.UI;

namespace NorvaVel.Reports.Services;

public partial class ViewService : IView
{
    /// <summary>
    /// Parses the entries in CVArrayList in order and returns a new ViewInfo whose ViewName is
    /// reportName. Parsing errors do not propagate: they are logged inside this method and the
    /// partly built result is returned, so a caller sees no exception for a malformed definition.
    /// The method calls itself once for each captured job block when the view name ends in .VDMV or
    /// .VDMVE. It relies on connectionProfileService, logger and currentUserId from the rest of the
    /// partial class.
    /// </summary>
    private ViewInfo LoadViewFromArray(ArrayList CVArrayList, string reportName)
    {
        // Result is created before any check, so an empty reportName still yields a ViewInfo. That
        // result carries only the empty name and whatever ViewInfo sets by default.
        ViewInfo Result = new()
        {
            ViewName = reportName
        };
        // An empty name skips all parsing: every entry in CVArrayList is ignored and the bare
        // result is returned as it stands.
        if (reportName != "")
        {
            // control is the single cursor into CVArrayList. Both the main loop and every
            // Start/End block loop advance it, so a block leaves it on its end marker for the step
            // at the bottom of the main loop to pass.
            int control = 0;
            // test names the section being read and is used only in the error message. Several
            // cases do not set it, so after a failure it shows the last label that was set, which
            // is not necessarily the key of the failing entry.
            string test = "";

            // ds collects the XML of the table block and the three MDX blocks. Each ReadXml call
            // adds to this same DataSet, which PopulateTables receives after the loop.
            DataSet ds = new();
            // vovJobs holds job names in the order their VoVJob entries appear; the x-th name is
            // later paired with the x-th captured StartVoVView block. vovJobChanges receives a
            // job's fourth part only under the BuildDataSet option.
            List<string> vovJobs = [], vovJobChanges = [];
            // dvgInfo keeps each StartVoVView block as its own ArrayList of raw entries, so the
            // block can be parsed recursively after the main scan.
            List<ArrayList> dvgInfo = [];

            // One try covers the whole scan and the post-processing, so the first failure anywhere
            // ends all further reading.
            try
            {
                // The count is read on each pass. Inner block loops may move control forward by
                // many entries at once.
                while (control < CVArrayList.Count)
                {
                    string[] line;
                    line = ((string)CVArrayList[control] ?? "").Split(new string[] { "!!" }, StringSplitOptions.None);

                    // Entries with fewer than three parts, such as text without any "!!", are
                    // skipped. A bare marker like "!!Filter!!" still has three parts because the
                    // trailing empty string is kept.
                    if (line.Length > 2)
                    {
                        // Key matching is exact and case-sensitive. An unknown key falls to the
                        // default case and is ignored, so definitions may carry entries this
                        // loader does not store.
                        switch (line[1])
                        {
                            case "Version":
                                test = "Version";
                                Result.Version = new Version(line[2]);
                                break;
                            case "SourceTables":
                                test = "Source Tables";
                                // SourceTables accumulates one name per entry; repeated entries
                                // add duplicates.
                                Result.SourceTables.Add(line[2]);
                                break;
                            case "GaldeVelOption":
                                Result.GaldeVelOption = line[2];
                                break;
                            case "MASTERDESKLIST":
                                // The value is split on the literal "/br", so "A/brB" yields ["A",
                                // "B"]. A value without that marker gives a one-element array.
                                Result.MasterDeskList = line[2].Split("/br");
                                break;
                            case "UseTableAlias":
                                // Convert.ToBoolean accepts "True" or "False" in any letter case,
                                // with surrounding spaces. It throws FormatException on any other
                                // text, which ends the scan. The same holds for every
                                // Convert.ToBoolean value below.
                                Result.UseAliasInQuery = Convert.ToBoolean(line[2]);
                                break;
                            case "TableCount":
                                test = "Table Count";
                                // Convert.ToInt32 throws on non-numeric text and ends the scan.
                                // This applies to every integer part read in this method.
                                Result.TableCount = Convert.ToInt32(line[2]);
                                break;
                            case "ReportFields":
                                test = "Report Fields";

                                // The plural key adds an empty ReportField as a placeholder in the
                                // same list that singular ReportField entries fill, so list
                                // positions count both kinds.
                                ReportField Dummy = new();
                                Result.ReportFields.Add(Dummy);
                                break;
                            case "ReportField":
                                test = "Report Field";

                                ReportField RF = new();
                                // ReportField.Read receives the whole raw entry, including the
                                // leading key, not just the split values.
                                RF.Read(CVArrayList[control].ToString());
                                Result.ReportFields.Add(RF);
                                break;
                            case "MDSLinkedField":
                                test = "Report Field";
                                ReportField MF = new();
                                MF.Read(CVArrayList[control].ToString());
                                // Linked fields are read the same way as report fields but are
                                // kept in their own list.
                                Result.MDSLinkedFields.Add(MF);
                                break;
                            case "Filter":
                                // Filter, Sort, LinkedTables and FromStatement only set the
                                // section label; this method stores nothing from those entries.
                                test = "Filter";
                                break;
                            case "AdvancedFiltering":
                                test = "Advanced Filtering";
                                // Multi-line text is stored with its line breaks as "<br/>"
                                // markers, so it fits in one entry, and each marker is turned back
                                // into "\r\n" here. AdvancedDetails, VDMNotes, table command text
                                // and variable-filter statements are decoded the same way.
                                Result.AdvancedFiltering = line[2].Replace("<br/>", "\r\n");
                                break;
                            case "AdvancedFilteringOption":
                                test = "Advanced Filtering Option";
                                Result.AdvancedFilteringOption = Convert.ToBoolean(line[2]);
                                break;
                            case "Sort":
                                test = "Sort";
                                break;
                            case "LinkedTables":
                                test = "Linked Tables";
                                break;
                            case "ReportTable":
                                // A table entry needs at least nine parts: name, alias and prefix,
                                // then the four integers top, left, height and width in parts 2 to
                                // 8.
                                test = "Report Table";

                                Table T = new()
                                {
                                    TableName = line[2],
                                    TableAlias = line[3],
                                    TablePrefix = line[4],
                                    Top = Convert.ToInt32(line[5]),
                                    Left = Convert.ToInt32(line[6]),
                                    Height = Convert.ToInt32(line[7]),
                                    Width = Convert.ToInt32(line[8])
                                };

                                if(Result.Version >= new Version("9.0.0.6"))
                                {
                                    // Thirteen parts means a connection name is present in part 9.
                                    // That pushes the command flag, command text and field-name
                                    // replacement to parts 10 to 12.
                                    if (line.Length == 13)
                                    {
                                        T.Connection = line[9];
                                        T.CommandTable = Convert.ToBoolean(line[10]);
                                        T.CommandText = line[11].Replace("<br/>", "\r\n");
                                        T.ReplaceFieldNames = Convert.ToBoolean(line[12]);
                                    }
                                    else
                                    {
                                        // Without a connection, the three command fields start at
                                        // part 9. A 12-part entry fills them exactly, and a
                                        // shorter one throws on the missing index.
                                        T.CommandTable = Convert.ToBoolean(line[9]);
                                        T.CommandText = line[10].Replace("<br/>", "\r\n");
                                        T.ReplaceFieldNames = Convert.ToBoolean(line[11]);
                                    }
                                }
                                else if(line.Length == 10)
                                {
                                    T.Connection = line[9];
                                }

                                // Tables are added in entry order, and TableLink entries that
                                // follow can then be resolved against them through Result.
                                Result.ReportTables.Add(T);
                                break;
                            case "TableLink":
                                test = "Table Link";
                                // A link needs parts 2 to 6. The operand in part 7 is optional and
                                // defaults to "AND" when the entry has only seven parts.
                                TableLink TL = new()
                                {
                                    SourceTable = line[2],
                                    SourceField = line[3],
                                    DestinationTable = line[4],
                                    DestinationField = line[5],
                                    Type = line[6],
                                    Operand = line.Length > 7 ? line[7] : "AND"
                                };

                                Table SourceTable;
                                // The link is attached to the table returned for its source alias
                                // rather than stored on Result directly. If the lookup returns
                                // null, the Links access below throws and ends the scan.
                                SourceTable = ReturnTableByAlias(Result, TL.SourceTable);

                                // The source table is added to VDMSourceTables only on its first
                                // link. Later links from the same table only extend its Links
                                // list.
                                if (!Result.VDMSourceTables.Contains(SourceTable))
                                {
                                    Result.VDMSourceTables.Add(SourceTable);
                                }

                                // Links is created on first use, so the Add below always has a
                                // list to append to.
                                if (SourceTable.Links is null)
                                {
                                    SourceTable.Links = new();
                                }

                                SourceTable.Links.Add(TL);

                                break;
                            case "GroupBy":
                                test = "Group By";
                                Result.GroupBy.Add(line[2]);
                                break;
                            case "Summary":  //Read Fields With Sum, Count, Min, Max and such from saved view
                                test = "Summary";
                                // Each summary entry's value is kept as the raw string from part
                                // 2.
                                Result.Summary.Add(line[2]);
                                break;
                            case "HideColumn": //Read Hidden Columns from saved view
                                test = "Hide Column";
                                Result.HiddenColumns.Add(line[2]);
                                break;
                            case "HideSummaryColumn": //Read Hidden Columns from saved view
                                test = "Hide Summary Column";
                                Result.HiddenSummaryColumns.Add(line[2]);
                                break;
                            case "FormattingViewSpecific": //Read Formatting (TYOE!!Column!!AssociatedFormat) from saved view
                                test = "Formatting View Specific";
                                // The three format parts are rejoined into one string with a
                                // leading "!!", so parts Type, Col and Fmt become
                                // "!!Type!!Col!!Fmt". An entry with fewer than five parts throws.
                                Result.FormattingViewSpecific.Add("!!" + line[2] + "!!" + line[3] + "!!" + line[4]);
                                break;
                            case "FromStatement":
                                test = "From Statement";
                                break;
                            case "CSGrouping":
                                test = "CSGrouping";
                                // Only the parsed boolean matters: both branches store the same
                                // value that Convert.ToBoolean returns.
                                if (Convert.ToBoolean(line[2]) == true)
                                {
                                    Result.CSGrouping = true;
                                }
                                else
                                {
                                    Result.CSGrouping = false;
                                }
                                break;
                            case "ReplaceNumericNulls":
                                //Conversion functions down the line cannot handle this any other way
                                Result.ReplaceNumericNulls = Convert.ToBoolean(line[2]);
                                break;
                            case "CSSorting":
                                test = "CSSorting";
                                if (Convert.ToBoolean(line[2]) == true)
                                {
                                    Result.CSSorting = true;
                                }
                                else
                                {
                                    Result.CSSorting = false;
                                }
                                break;
                            // The entries from here through Chart1BollingerBands describe the
                            // first chart. String settings are copied as stored, and flags are
                            // parsed with Convert.ToBoolean.
                            case "ChartType":
                                test = "Chart Type";
                                Result.ChartType = line[2];
                                break;
                            case "GraphValueType":
                                test = "GraphValueType";
                                Result.GraphValueType = line[2];
                                break;
                            case "ChartOption1":
                                test = "ChartOption1";
                                Result.ChartOption1 = line[2];
                                break;
                            case "ChartOption2":
                                test = "ChartOption2";
                                Result.ChartOption2 = line[2];
                                break;
                            case "ShowTrend":
                                test = "ShowTrend";
                                Result.ShowTrend = Convert.ToBoolean(line[2]);
                                break;
                            case "ChartTitle":
                                test = "ChartTitle";
                                Result.ChartTitle = line[2];
                                break;
                            case "SortByY":
                                test = "SortByY";
                                Result.SortByY = Convert.ToBoolean(line[2]);
                                break;
                            case "ShowAvg":
                                test = "ShowAvg";
                                Result.ShowAvg = Convert.ToBoolean(line[2]);
                                break;
                            case "Animate":
                                test = "Animate";
                                Result.Animate = Convert.ToBoolean(line[2]);
                                break;
                            case "SmartLabels":
                                test = "SmartLabels";
                                Result.SmartLabels = Convert.ToBoolean(line[2]);
                                break;
                            case "3D":
                                test = "3D";
                                // The stored key "3D" maps to _3D because a C# identifier cannot
                                // begin with a digit.
                                Result._3D = Convert.ToBoolean(line[2]);
                                break;
                            case "Chart1ShowLegend":
                                test = "Chart1ShowLegend";
                                Result.Chart1ShowLegend = Convert.ToBoolean(line[2]);
                                break;
                            case "Chart1DateTime":
                                test = "Chart1DateTime";
                                Result.Chart1DateTime = Convert.ToBoolean(line[2]);
                                break;
                            // The five Chart1ML values are kept as raw strings, one property each.
                            case "Chart1ML1":
                                test = "Chart1ML1";
                                Result.Chart1ML1 = line[2];
                                break;
                            case "Chart1ML2":
                                test = "Chart1ML2";
                                Result.Chart1ML2 = line[2];
                                break;
                            case "Chart1ML3":
                                test = "Chart1ML3";
                                Result.Chart1ML3 = line[2];
                                break;
                            case "Chart1ML4":
                                test = "Chart1ML4";
                                Result.Chart1ML4 = line[2];
                                break;
                            case "Chart1ML5":
                                test = "Chart1ML5";
                                Result.Chart1ML5 = line[2];
                                break;
                            case "Chart1BollingerBands":
                                test = "Chart1BollingerBands";
                                Result.Chart1BollingerBands = Convert.ToBoolean(line[2]);
                                break;
                            // The entries suffixed 2 or _2 repeat the first chart's settings for a
                            // second chart, each stored in its own property.
                            case "ChartType2":
                                test = "ChartType2";
                                Result.ChartType2 = line[2];
                                break;
                            case "GraphValueType2":
                                test = "GraphValueType2";
                                Result.GraphValueType2 = line[2];
                                break;
                            case "ChartOption1_2":
                                test = "ChartOption1_2";
                                Result.ChartOption1_2 = line[2];
                                break;
                            case "ChartOption2_2":
                                test = "ChartOption2_2";
                                Result.ChartOption2_2 = line[2];
                                break;
                            case "ShowTrend2":
                                test = "ShowTrend2";
                                Result.ShowTrend2 = Convert.ToBoolean(line[2]);
                                break;
                            case "ChartTitle2":
                                test = "ChartTitle2";
                                Result.ChartTitle2 = line[2];
                                break;
                            case "SortByY2":
                                test = "SortByY2";
                                Result.SortByY2 = Convert.ToBoolean(line[2]);
                                break;
                            case "ShowAvg2":
                                test = "ShowAvg2";
                                Result.ShowAvg2 = Convert.ToBoolean(line[2]);
                                break;
                            case "Animate2":
                                test = "Animate2";
                                Result.Animate2 = Convert.ToBoolean(line[2]);
                                break;
                            case "SmartLabels2":
                                test = "SmartLabels2";
                                Result.SmartLabels2 = Convert.ToBoolean(line[2]);
                                break;
                            case "3D2":
                                test = "3D2";
                                Result._3D2 = Convert.ToBoolean(line[2]);
                                break;
                            case "Chart2ShowLegend":
                                test = "Chart2ShowLegend";
                                Result.Chart2ShowLegend = Convert.ToBoolean(line[2]);
                                break;
                            case "Chart2DateTime":
                                test = "Chart2DateTime";
                                Result.Chart2DateTime = Convert.ToBoolean(line[2]);
                                break;
                            case "Chart2ML1":
                                test = "Chart2ML1";
                                Result.Chart2ML1 = line[2];
                                break;
                            case "Chart2ML2":
                                test = "Chart2ML2";
                                Result.Chart2ML2 = line[2];
                                break;
                            case "Chart2ML3":
                                test = "Chart2ML3";
                                Result.Chart2ML3 = line[2];
                                break;
                            case "Chart2ML4":
                                test = "Chart2ML4";
                                Result.Chart2ML4 = line[2];
                                break;
                            case "Chart2ML5":
                                test = "Chart2ML5";
                                Result.Chart2ML5 = line[2];
                                break;
                            case "Chart2BollingerBands":
                                test = "Chart2BollingerBands";
                                Result.Chart2BollingerBands = Convert.ToBoolean(line[2]);
                                break;
                            // Export settings are stored as read, except that image height and
                            // width are parsed as integers and the alternate row colour as a flag.
                            case "ExportTitle":
                                test = "ExportTitle";
                                Result.ExportTitle = line[2];
                                break;
                            case "ExportSubTitle1":
                                test = "ExportSubTitle1";
                                Result.ExportSubTitle1 = line[2];
                                break;
                            case "ExportSubTitle2":
                                test = "ExportSubTitle2";
                                Result.ExportSubTitle2 = line[2];
                                break;
                            case "ExportImage":
                                test = "ExportImage";
                                Result.ExportImage = line[2];
                                break;
                            case "ExportImageXAxis":
                                test = "ExportImageXAxis";
                                Result.ExportImageXAxis = line[2];
                                break;

                            case "ExportImageYAxis":
                                test = "ExportImageYAxis";
                                Result.ExportImageYAxis = line[2];
                                break;
                            case "ExportImageHeight":
                                test = "ExportImageHeight";
                                Result.ExportImageHeight = Convert.ToInt32(line[2]);
                                break;
                            case "ExportImageWidth":
                                test = "ExportImageWidth";
                                Result.ExportImageWidth = Convert.ToInt32(line[2]);
                                break;
                            case "ExportTitleLocation":
                                test = "ExportTitleLocation";
                                Result.ExportTitleLocation = line[2];
                                break;
                            case "ExportFirstRow":
                                test = "ExportFirstRow";
                                Result.ExportFirstRow = line[2];
                                break;
                            case "ExportAlternateRowColor":
                                test = "ExportAlternateRowColor";
                                Result.ExportAlternateRowColor = Convert.ToBoolean(line[2]);
                                break;
                            // Map settings follow; all are plain strings apart from the ShowDetail
                            // flag.
                            case "CityLocation":
                                test = "CityLocation";
                                Result.CityLocation = line[2];
                                break;
                            case "ShowDetail":
                                test = "ShowDetail";
                                Result.ShowDetail = Convert.ToBoolean(line[2]);
                                break;
                            case "StateLocation":
                                test = "StateLocation";
                                Result.StateLocation = line[2];
                                break;
                            case "MapType":
                                test = "MapType";
                                Result.MapType = line[2];
                                break;
                            case "MapState":
                                test = "MapState";
                                Result.MapState = line[2];
                                break;
                            case "Value":
                                test = "Value";
                                Result.Value = line[2];
                                break;
                            case "AdvancedDetails":
                                test = "AdvancedDetails";
                                Result.AdvancedDetails = line[2].Replace("<br/>", "\r\n");
                                break;
                            case "UseAdvancedQuery":
                                test = "UseAdvancedQuery";
                                // This exact comparison never throws, unlike Convert.ToBoolean.
                                // Only "True" with that casing sets the flag, and any other text,
                                // such as "true", yields false.
                                if (line[2] == "True")
                                {
                                    Result.UseAdvancedQuery = true;
                                }
                                else
                                {
                                    Result.UseAdvancedQuery = false;
                                }
                                break;
                            // Both spellings of the key map to the same property, so either form
                            // in a definition is read.
                            case "AutoDetectACEDataTypes":
                            case "AutoDetectAceDataTypes":
                                test = "AutoDetectACEDataTypes";
                                Result.AutoDetectAceDataTypes = Convert.ToBoolean(line[2]);
                                break;
                            case "VDMNotes":
                                test = "VDMNotes";
                                Result.VDMNotes = line[2].Replace("<br/>", "\r\n");
                                break;
                            case "SummaryOnlyView":
                                test = "SummaryOnlyView";
                                Result.SummaryOnlyView = Convert.ToBoolean(line[2]);
                                break;
                            case "SelectDistinct":
                                test = "SelectDistinct";
                                Result.SelectDistinct = Convert.ToBoolean(line[2]);
                                break;
                            case "DateGroupingOptions":
                                test = "DateGroupingOptions";
                                Result.DateGroupingOptions = line[2];
                                break;
                            case "DateGroupingIndex":
                                test = "DateGroupingIndex";
                                // DateGroupingIndex is parsed as an integer, while
                                // DateGroupingOptions above is kept as stored text.
                                Result.DateGroupingIndex = Convert.ToInt32(line[2]);
                                break;
                            case "INORDER":
                                test = "INORDER";
                                Result.INORDER = Convert.ToBoolean(line[2]);
                                break;
                            case "StartDVGDetails":
                                test = "StartDVGDetails";
                                // Block sections begin here. control moves past the start marker,
                                // and the inner loop concatenates every following entry, with no
                                // separator, until the matching end marker.
                                control++;
                                Result.DVGDetails = new MemoryStream();
                                UTF8Encoding encoding = new();
                                string temp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndDVGDetails!!")
                                {
                                    temp = temp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                // The gathered text is encoded as UTF-8 and written into the fresh
                                // MemoryStream. That stream replaces any earlier one, so only the
                                // last DVGDetails block in a definition is kept.
                                Byte[] TextBytes = encoding.GetBytes(temp);
                                Result.DVGDetails.Write(TextBytes, 0, TextBytes.Length);
                                // Rewinding lets readers of the stream start from its first byte
                                // instead of its end.
                                Result.DVGDetails.Position = 0;
                                break;
                            case "StartDVGDetailsAlternate":
                                test = "StartDVGDetailsAlternate";
                                control++;
                                // Alternate blocks build a new AlternateDVG each time and append
                                // it, so a definition may hold several of them, in entry order.
                                var TempDVGDetails = new AlternateDVG();
                                UTF8Encoding DVGDetailsEncoding = new();
                                string DVGDetailsTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndDVGDetailsAlternate!!")
                                {
                                    DVGDetailsTemp = DVGDetailsTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] DVGDetailsTextBytes = DVGDetailsEncoding.GetBytes(DVGDetailsTemp);
                                // The bytes go into the AlternateDVG's own MemStream, which is
                                // then rewound like the other block streams.
                                TempDVGDetails.MemStream.Write(DVGDetailsTextBytes, 0, DVGDetailsTextBytes.Length);
                                TempDVGDetails.MemStream.Position = 0;
                                Result.AlternateDetails.Add(TempDVGDetails);
                                break;
                            case "StartDVGSummaryAlternate":
                                test = "StartDVGDetailsAlternate";
                                control++;
                                // Alternate summary blocks follow the same gather, encode, write
                                // and rewind steps, appending to AlternateSummary.
                                var TempDVGSummary = new AlternateDVG();
                                UTF8Encoding DVGSummaryEncoding = new();
                                string DVGSummaryTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndDVGSummaryAlternate!!")
                                {
                                    DVGSummaryTemp = DVGSummaryTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] DVGSummaryTextBytes = DVGSummaryEncoding.GetBytes(DVGSummaryTemp);
                                TempDVGSummary.MemStream.Write(DVGSummaryTextBytes, 0, DVGSummaryTextBytes.Length);
                                TempDVGSummary.MemStream.Position = 0;
                                Result.AlternateSummary.Add(TempDVGSummary);
                                break;
                            case "StartFilterInfo":
                                test = "StartFilterInfo";
                                control++;
                                // FilterInfo, GroupInfo, SummaryInfo and SortingInfo each use the
                                // same gather, encode, write and rewind steps with their own end
                                // markers; each new block replaces the previous stream.
                                Result.FilterInfo = new MemoryStream();
                                UTF8Encoding FilterEncoding = new();
                                string FilterTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndFilterInfo!!")
                                {
                                    FilterTemp = FilterTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] FilterTextBytes = FilterEncoding.GetBytes(FilterTemp);
                                Result.FilterInfo.Write(FilterTextBytes, 0, FilterTextBytes.Length);
                                Result.FilterInfo.Position = 0;
                                break;
                            case "StartGroupInfo":
                                test = "StartGroupInfo";
                                control++;
                                Result.GroupInfo = new MemoryStream();
                                UTF8Encoding GroupEncoding = new();
                                string GroupTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndGroupInfo!!")
                                {
                                    GroupTemp = GroupTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] GroupTextBytes = GroupEncoding.GetBytes(GroupTemp);
                                Result.GroupInfo.Write(GroupTextBytes, 0, GroupTextBytes.Length);
                                Result.GroupInfo.Position = 0;
                                break;
                            case "StartSummaryInfo":
                                test = "StartSummaryInfo";
                                control++;
                                Result.SummaryInfo = new MemoryStream();
                                UTF8Encoding SummaryEncoding = new();
                                string SummaryTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndSummaryInfo!!")
                                {
                                    SummaryTemp = SummaryTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] SummaryTextBytes = SummaryEncoding.GetBytes(SummaryTemp);
                                Result.SummaryInfo.Write(SummaryTextBytes, 0, SummaryTextBytes.Length);
                                Result.SummaryInfo.Position = 0;
                                break;
                            case "StartSortingInfo":
                                test = "StartSortingInfo";
                                control++;
                                Result.SortingInfo = new MemoryStream();
                                UTF8Encoding SortingEncoding = new();
                                string SortingTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndSortingInfo!!")
                                {
                                    SortingTemp = SortingTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] SortingTextBytes = SortingEncoding.GetBytes(SortingTemp);
                                Result.SortingInfo.Write(SortingTextBytes, 0, SortingTextBytes.Length);
                                Result.SortingInfo.Position = 0;
                                break;
                            case "StartTableInfo":
                                test = "StartTableInfo";
                                control++;
                                Result.TableInfo = new MemoryStream();
                                UTF8Encoding TableEncoding = new();
                                string TableTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndTableInfo!!")
                                {
                                    TableTemp = TableTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }

                                Byte[] TableTextBytes = TableEncoding.GetBytes(TableTemp);
                                Result.TableInfo.Write(TableTextBytes, 0, TableTextBytes.Length);
                                Result.TableInfo.Position = 0;
                                // The stream is rewound first because ReadXml reads from the
                                // current position. Reading the table XML into ds adds its tables
                                // and rows to the shared DataSet.
                                ds.ReadXml(Result.TableInfo);
                                break;
                            case "StartMDXColumnInfo":
                                test = "StartMDXColumnInfo";
                                control++;
                                Result.MDXColumnInfo = new MemoryStream();
                                UTF8Encoding MDXColumnEncoding = new();
                                string MDXColumnTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndMDXColumnInfo!!")
                                {
                                    MDXColumnTemp = MDXColumnTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }

                                Byte[] MDXColumnTextBytes = MDXColumnEncoding.GetBytes(MDXColumnTemp);
                                Result.MDXColumnInfo.Write(MDXColumnTextBytes, 0, MDXColumnTextBytes.Length);
                                Result.MDXColumnInfo.Position = 0;
                                // MDX column, row and measure blocks are likewise written to their
                                // own streams and then read into the same ds, in whatever order
                                // their blocks appear.
                                ds.ReadXml(Result.MDXColumnInfo);
                                break;
                            case "StartMDXRowInfo":
                                test = "StartMDXRowInfo";
                                control++;
                                Result.MDXRowInfo = new MemoryStream();
                                UTF8Encoding MDXRowEncoding = new();
                                string MDXRowTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndMDXRowInfo!!")
                                {
                                    MDXRowTemp = MDXRowTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }

                                Byte[] MDXRowTextBytes = MDXRowEncoding.GetBytes(MDXRowTemp);
                                Result.MDXRowInfo.Write(MDXRowTextBytes, 0, MDXRowTextBytes.Length);
                                Result.MDXRowInfo.Position = 0;
                                ds.ReadXml(Result.MDXRowInfo);
                                break;
                            case "StartMDXMeasuresInfo":
                                test = "StartMDXMeasuresInfo";
                                control++;
                                Result.MDXMeasureInfo = new MemoryStream();
                                UTF8Encoding MDXMeasureEncoding = new();
                                string MDXMeasureTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndMDXMeasuresInfo!!")
                                {
                                    MDXMeasureTemp = MDXMeasureTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }

                                Byte[] MDXMeasureTextBytes = MDXMeasureEncoding.GetBytes(MDXMeasureTemp);
                                Result.MDXMeasureInfo.Write(MDXMeasureTextBytes, 0, MDXMeasureTextBytes.Length);
                                Result.MDXMeasureInfo.Position = 0;
                                ds.ReadXml(Result.MDXMeasureInfo);
                                break;
                            case "StartDVGSummary":
                                test = "StartDVGSummary";
                                control++;
                                // DVGSummary, ChartInfo, GaugeInfo and PivotInfo blocks repeat the
                                // same stream steps without touching ds.
                                Result.DVGSummary = new MemoryStream();
                                UTF8Encoding SummaryEncoding1 = new();
                                string Temp1 = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndDVGSummary!!")
                                {
                                    Temp1 = Temp1 + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] SummaryTextBytes1 = SummaryEncoding1.GetBytes(Temp1);
                                Result.DVGSummary.Write(SummaryTextBytes1, 0, SummaryTextBytes1.Length);
                                Result.DVGSummary.Position = 0;
                                break;
                            case "StartChartInfo":
                                test = "StartChartInfo";
                                control++;
                                Result.ChartInfo = new MemoryStream();
                                UTF8Encoding ChartEncoding = new();
                                string ChartTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndChartInfo!!")
                                {
                                    ChartTemp = ChartTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] ChartTextBytes = ChartEncoding.GetBytes(ChartTemp);
                                Result.ChartInfo.Write(ChartTextBytes, 0, ChartTextBytes.Length);
                                Result.ChartInfo.Position = 0;
                                break;
                            case "StartGaugeInfo":
                                test = "StartGaugeInfo";
                                control++;
                                Result.GaugeInfo = new MemoryStream();
                                UTF8Encoding GaugeEncoding = new();
                                string GaugeTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndGaugeInfo!!")
                                {
                                    GaugeTemp = GaugeTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] GaugeTextBytes = GaugeEncoding.GetBytes(GaugeTemp);
                                Result.GaugeInfo.Write(GaugeTextBytes, 0, GaugeTextBytes.Length);
                                Result.GaugeInfo.Position = 0;
                                break;
                            case "GaugeValue":
                                test = "GaugeValue";
                                Result.GaugeValue = line[2];
                                break;
                            case "GaugeAggregate":
                                test = "GaugeAggregate";
                                Result.GaugeAggregate = line[2];
                                break;
                            case "GaugeTotal":
                                test = "GaugeTotal";
                                Result.GaugeTotal = Convert.ToBoolean(line[2]);
                                break;
                            case "GaugeBackGround":
                                test = "GaugeBackGround";
                                // Color.FromName does not throw for an unrecognised name. It
                                // returns a Color that is not a known colour, so a misspelt name
                                // passes silently.
                                Result.GaugeBackground = System.Drawing.Color.FromName(line[2]);
                                break;
                            case "GaugeTitleColor":
                                test = "GaugeTitleColor";
                                Result.GaugeTitleColor = System.Drawing.Color.FromName(line[2]);
                                break;
                            case "Parameter":
                                test = "Parameter";

                                // A parameter entry needs at least thirteen parts. Parts 2 to 5
                                // are set here, together with the newest optional fields in parts
                                // 25 to 35, each guarded by its own length check and given an
                                // empty or false default when absent. QueryOverride text decodes
                                // "<br/>" to Environment.NewLine, while the other fields use
                                // "\r\n"; the two are the same on Windows.
                                var Pref_Helper_Report = new Parameter
                                {
                                    Name = line[2],
                                    Type = line[3],
                                    Dynamic = Convert.ToBoolean(line[4]),
                                    DefaultValue = line[5],
                                    DefaultQueryValue = line.Length > 25 ? line[25] : "",
                                    ResetOnSearch = line.Length > 26 ? Convert.ToBoolean(line[26]) : false,
                                    DynamicDefaultValue = line.Length > 27 ? Convert.ToBoolean(line[27]) : false,
                                    EnabledByExpression = line.Length > 28 ? line[28].Replace("<br/>", "\r\n") : "",
                                    RestrictList = line.Length > 29 ? Convert.ToBoolean(line[29]) : false,
                                    QueryOverride_Enabled = line.Length > 30 ? Convert.ToBoolean(line[30]) : false,
                                    QueryOverride_Dynamic = line.Length > 31 ? Convert.ToBoolean(line[31]) : false,
                                    QueryOverride_Value = line.Length > 32 ? line[32].Replace("<br/>", Environment.NewLine) : "",
                                    QueryOverride_ParameterOverride = line.Length > 33 ? line[33].Replace("<br/>", Environment.NewLine) : "",
                                    QueryOverride_ParameterOverrideValue = line.Length > 34 ? line[34].Replace("<br/>", Environment.NewLine) : "",
                                    UseQueryDefaultValueForScheduling = line.Length > 35 ? Convert.ToBoolean(line[35]) : false
                                };
                                string[] Pref_Helper_Report_Values;
                                // Part 6 is a comma-separated value list, and each item may be
                                // "value||description". "A||Alpha,B" gives {A, Alpha} and {B, ""}.
                                // An empty part 6 still yields one value with empty text, since
                                // splitting an empty string returns one empty item.
                                Pref_Helper_Report_Values = line[6].Split(',');
                                List<ParameterValue> Pref_Helper_Report_ParameterSetting;
                                Pref_Helper_Report_ParameterSetting = [];
                                for (int i = 0; i <= Pref_Helper_Report_Values.Length - 1; i++)
                                {
                                    string[] Pref_Helper_Report_Labels;
                                    Pref_Helper_Report_Labels = Pref_Helper_Report_Values[i].Split(["||"], StringSplitOptions.None);
                                    // Only the first two pieces are used, so "A||B||C" gives value
                                    // A and description B.
                                    if (Pref_Helper_Report_Labels.Length > 1)
                                    {
                                        Pref_Helper_Report_ParameterSetting.Add(new ParameterValue
                                        {
                                            Value = Pref_Helper_Report_Labels[0],
                                            Description = Pref_Helper_Report_Labels[1]
                                        });
                                    }
                                    else
                                    {
                                        Pref_Helper_Report_ParameterSetting.Add(new ParameterValue
                                        {
                                            Value = Pref_Helper_Report_Values[i],
                                            Description = ""
                                        });
                                    }
                                }
                                Pref_Helper_Report.ValueList = Pref_Helper_Report_ParameterSetting;
                                // Parts 7 to 12 are read without length checks, so an entry
                                // shorter than thirteen parts throws here.
                                Pref_Helper_Report.DynamicQuery = line[7].Replace("<br/>", "\r\n");
                                Pref_Helper_Report.DataType = line[8];
                                Pref_Helper_Report.ObjectIdentifier = line[9];
                                Pref_Helper_Report.Description = line[10];
                                // PromptPage and Order must be integer text.
                                Pref_Helper_Report.PromptPage = Convert.ToInt32(line[11]);
                                Pref_Helper_Report.Order = Convert.ToInt32(line[12]);
                                // Later fields are read in nested groups, each needing a longer
                                // entry than the last. The groups are: the enabled and
                                // variable-filter flags, the suppress options, the required flag,
                                // the enabling parameter and its value, the dialog type, and
                                // finally the date and time picker formats.
                                if (line.Length >= 14)
                                {
                                    Pref_Helper_Report.Enabled = Convert.ToBoolean(line[13]);
                                    Pref_Helper_Report.VariableFilter = Convert.ToBoolean(line[14]);
                                    if (line.Length >= 17)
                                    {
                                        // The SQL statement in part 16 and the suppress value in
                                        // part 17 are kept as raw text, without "<br/>" decoding.
                                        Pref_Helper_Report.AllowSuppressSQL = Convert.ToBoolean(line[15]);
                                        Pref_Helper_Report.SQLStatement = line[16];
                                        Pref_Helper_Report.SuppressValue = line[17];
                                        if (line.Length >= 19)
                                        {
                                            Pref_Helper_Report.Required = Convert.ToBoolean(line[18]);
                                            if (line.Length >= 20)
                                            {
                                                // A non-empty parameter name in part 19 is what
                                                // turns EnabledByParameter on. The name and the
                                                // matching value in part 20 are kept either way.
                                                Pref_Helper_Report.EnabledByParameter = !String.IsNullOrEmpty(line[19]);
                                                Pref_Helper_Report.ByParameter = line[19];
                                                Pref_Helper_Report.ParameterValue = line[20];
                                                if ((line.Length > 21))
                                                {
                                                    Pref_Helper_Report.DialogType = line[21];
                                                    if (line.Length >= 25)
                                                    {
                                                        // The picker type and the date and time formats in
                                                        // parts 22 to 24 are read only from entries of 25 or
                                                        // more parts.
                                                        Pref_Helper_Report.DateTimePickerType = line[22];
                                                        Pref_Helper_Report.DateFormat = line[23];
                                                        Pref_Helper_Report.TimeFormat = line[24];
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Parameters keep entry order. Their RedactQuery is overwritten
                                // after the loop from the view-level flag.
                                Result.Parameters.Add(Pref_Helper_Report);
                                break;
                            case "ParameterValue":
                                // Saved values are rejoined as "name!!value", so parts Region and
                                // West give "Region!!West". An entry with fewer than four parts
                                // throws.
                                Result.SavedParameters.Add(line[2] + "!!" + line[3]);
                                break;
                            case "VariableFilter":
                                test = "VariableFilter";
                                // A variable filter keeps a name and a statement whose "<br/>"
                                // markers become line breaks.
                                var variableFilter = new VariableFilter
                                {
                                    Name = line[2],
                                    Statement = line[3].Replace("<br/>", "\r\n")
                                };
                                Result.VariableFilters.Add(variableFilter);
                                break;
                            case "NumberOfParameterPages":
                                test = "NumberOfParameterPages";
                                Result.NumberOfParameterPages = Convert.ToInt32(line[2]);
                                break;
                            case "StartPivotInfo":
                                test = "StartPivotInfo";
                                control++;
                                Result.PivotInfo = new MemoryStream();
                                UTF8Encoding PivotEncoding = new();
                                string PivotTemp = "";
                                //Convert Saved _Text to Streams because different controls need seperate data
                                while ((string)CVArrayList[control] != "!!EndPivotInfo!!")
                                {
                                    PivotTemp = PivotTemp + CVArrayList[control]?.ToString();
                                    control++;
                                }
                                Byte[] PivotTextBytes = PivotEncoding.GetBytes(PivotTemp);
                                Result.PivotInfo.Write(PivotTextBytes, 0, PivotTextBytes.Length);
                                Result.PivotInfo.Position = 0;
                                break;
                            case "StartFinishedReport":
                                test = "StartFinishedReport";
                                control++;
                                // Finished-report entries are kept raw and uncombined in a new
                                // ArrayList, unlike the stream blocks. A second such block
                                // replaces the first.
                                Result.FinishedReport = new ArrayList();
                                while ((string)CVArrayList[control] != "!!EndFinishedReport!!")
                                {
                                    Result.FinishedReport.Add(CVArrayList[control]);
                                    control++;
                                }
                                break;
                            case "SubReportLink":
                                test = "SubReportLink";
                                string[] Param1;
                                // The value is split on '|' into sub-report and report names, so
                                // "Sub1|Main" gives SubReport Sub1 and Report Main. A value
                                // without '|' throws on Param1[1].
                                Param1 = line[2].Split(['|']);
                                Result.SubReportLinks.Add(new SubReportLink
                                                                            { 
                                                                                SubReport = Param1[0], 
                                                                                Report = Param1[1]
                                                                            }
                                 );
                                break;

                            case "StartSubReport":
                                test = "StartSubReport";
                                control++;
                                // Each sub-report block becomes its own FRSubReport holding the
                                // raw entries. It is added to SubReports in entry order.
                                FRSubReport Temp3 = new();

                                while ((string)CVArrayList[control] != "!!EndSubReport!!")
                                {
                                    Temp3.Report.Add(CVArrayList[control]);
                                    control++;
                                }
                                // The entries are concatenated into one layout document; null
                                // entries contribute nothing.
                                string ReportData = "";
                                foreach (object s in Temp3.Report)
                                {
                                    ReportData += s?.ToString();
                                }
                                byte[] csBytes = System.Text.Encoding.UTF8.GetBytes(ReportData);

                                MemoryStream ms = new();
                                ms.Write(csBytes, 0, csBytes.Length);
                                ms.Position = 0;
                                // The layout is loaded into a DevExpress XtraReport to read its
                                // Name for Temp3. A layout that fails to load throws and ends the
                                // scan.
                                XtraReport Rpt = new();
                                Rpt.LoadLayoutFromXml(ms);
                                Temp3.Name = Rpt.Name;

                                Result.SubReports.Add(Temp3);
                                break;

                            case "StartVisualizeData":
                                test = "StartVisualizeData";
                                control++;
                                // Visualize data is kept as raw entries in a fresh list, so a
                                // later block replaces an earlier one.
                                Result.Visualize = [];
                                while ((string)CVArrayList[control] != "!!EndVisualizeData!!")
                                {
                                    Result.Visualize.Add(CVArrayList[control]);
                                    control++;
                                }
                                break;
                            case "FRViewerBeltalorSettings":
                                test = "FRViewerBeltalorSettings";
                                // The value is a JSON fragment turned into settings by
                                // BridgeitSettings.FromJsonPart and tagged with the FRViewer chat
                                // type. The next case does the same for VizViewer.
                                Result.FRViewerBeltalorSettings = BridgeitSettings.FromJsonPart(line[2],BeltalorChatType.FRViewer);
                                break;
                            case "VizViewerBeltalorSettings":
                                test = "VizViewerBeltalorSettings";
                                Result.VizViewerBeltalorSettings = BridgeitSettings.FromJsonPart(line[2],BeltalorChatType.VizViewer);
                                break;
                            case "FinishedReportDataTable":
                                test = "FinishedReportDataTable";
                                Result.FinishedReportDatatable = line[2];
                                break;
                            case "SummaryPivotTable":
                                test = "SummaryPivotTable";
                                Result.SummaryPivotTable = Convert.ToBoolean(line[2]);
                                break;
                            case "EmbedExpressions":
                                test = "EmbedExpressions";
                                //Conversion functions down the line cannot handle this any other way
                                if (line[2] == "True")
                                {
                                    Result.EmbedExpressions = true;
                                }
                                else
                                {
                                    Result.EmbedExpressions = false;
                                }
                                break;
                            case "RedactQuery":
                                test = "RedactQuery";
                                //Conversion functions down the line cannot handle this any other way
                                if (line[2] == "True")
                                {
                                    Result.RedactQuery = true;
                                }
                                else
                                {
                                    Result.RedactQuery = false;
                                }
                                break;
                            case "MultiQuerySplitter":
                                test = "MultiQuerySplitter";
                                Result.MultiQuerySplitter = line[2];
                                break;
                            case "MultiQueryNameSplitter":
                                test = "MultiQueryNameSplitter";
                                Result.MultiQueryNameSplitter = line[2];
                                break;
                            case "Expression":
                                test = "Expression";
                                // The whole raw entry is used: every "!!Expression!!" occurrence
                                // is removed and the rest is split on "!!".
                                // "!!Expression!!Total!!True!!False!![A]+[B]!!Decimal" gives name
                                // Total, detail true, summary false, expression [A]+[B] and type
                                // Decimal.
                                string[] SplitExpression = CVArrayList[control].ToString().Replace("!!Expression!!", "").Split(["!!"], StringSplitOptions.None);
                                // Five fields are required, and the two flags must be valid
                                // boolean text; a shorter entry throws on the missing index.
                                Expression PrefHelper_Expression = new()
                                {
                                    Name = SplitExpression[0],
                                    DetailExpression = Convert.ToBoolean(SplitExpression[1]),
                                    SummaryExpression = Convert.ToBoolean(SplitExpression[2]),
                                    Exp = SplitExpression[3],
                                    DataType = SplitExpression[4]
                                };
                                Result.EmbededExpressions.Add(PrefHelper_Expression);
                                break;
                            case "ExpandableGroups":
                                test = "ExpandableGroups";
                                //Conversion functions down the line cannot handle this any other way
                                if (line[2] == "True")
                                {
                                    Result.ExpandableGroups = true;
                                }
                                else
                                {
                                    Result.ExpandableGroups = false;
                                }
                                break;
                            case "DefaultControl":
                                test = "DefaultControl";
                                Result.DefaultControl = line[2];
                                break;
                            case "ViewConnection":

                                // The value holds "viewName||profileKey". The part after "||" is
                                // passed to connectionProfileService.GetConnectionProfile, and the
                                // part before becomes the returned profile's ViewName. A value
                                // without "||" throws on TempValues[1].
                                string TempCP = line[2];
                                string[] TempValues = TempCP.Split(new string[] { "||" }, StringSplitOptions.None);
                                TempCP = TempValues[1];

                                var connectionProfile = connectionProfileService.GetConnectionProfile(TempCP);
                                connectionProfile.ViewName = TempValues[0];
                                // Each ViewConnection entry adds one item to ViewConnectionList
                                // and one to ViewConnections, in the same order: the raw string
                                // and the resolved profile.
                                Result.ViewConnectionList.Add(line[2]);
                                Result.ViewConnections.Add(connectionProfile);
                                break;
                            case "VoVGroupLevel":
                                // The VoV and later entries set no section label, so failures
                                // there are reported under the last label that was set.
                                Result.VoVGroupLevel = Convert.ToInt32(line[2]);
                                break;
                            case "VoVOption":
                                Result.VoVOption = line[2];
                                break;
                            case "VoVJob":
                                vovJobs.Add(line[2]);
                                // Add the corresponding job change to this list
                                if (Result.VoVOption == "BuildDataSet" && line.Length > 3)
                                {
                                    vovJobChanges.Add(line[3]);
                                }
                                break;
                            case "VoVSummaryType":
                                Result.VoVSummaryType = line[2];
                                break;
                            case "VoVConnection":
                                // Connection, type, path and name go into VoVViewSettings; the
                                // union and merge flags below go into VoVSettings.
                                Result.VoVViewSettings.Connection = line[2];
                                break;
                            case "VoVType":
                                Result.VoVViewSettings.Type = line[2];
                                break;
                            case "VoVViewPath":
                                Result.VoVViewSettings.ViewPath = line[2];
                                break;
                            case "VoVViewName":
                                Result.VoVViewSettings.ViewName = line[2];
                                break;
                            case "VoVUnionAll":
                                Result.VoVSettings.UnionAll = Convert.ToBoolean(line[2]);
                                break;
                            case "VoVMergeColumns":
                                Result.VoVSettings.MergeColumns = Convert.ToBoolean(line[2]);
                                break;
                            case "MDXCube":
                                Result.MDXCube = line[2];
                                break;
                            case "ColumnOrder":
                                // ColumnOrder and FormulaFields entries append raw values in entry
                                // order.
                                Result.VoVColumnOrder.Add(line[2]);
                                break;
                            case "FormulaFields":
                                Result.FormulaFields.Add(line[2]);
                                break;
                            case "GroupTotals":
                                string[] TotalColumns;
                                ArrayList SummaryLine;
                                // Part 2 is a comma-separated column list, and part 3 is kept
                                // beside it. "Qty,Price" and Sum give [["Qty","Price"], "Sum"].
                                // Any such entry turns GroupTotals on.
                                TotalColumns = line[2].Split(',');
                                SummaryLine = [TotalColumns, line[3]];
                                Result.GroupTotalsInfo.Add(SummaryLine);
                                Result.GroupTotals = true;
                                break;
                            case "StartVoVView":
                                test = "StartVoVView";
                                control++;

                                // Each job block is captured raw and not parsed yet, because its
                                // job name from vovJobs is needed for the recursive call after the
                                // scan.
                                ArrayList temporaryArray = [];

                                while ((string)CVArrayList[control] != "!!EndVoVView!!")
                                {
                                    temporaryArray.Add(CVArrayList[control]);
                                    control++;
                                }

                                dvgInfo.Add(temporaryArray);
                                break;

                            default:
                                break;
                        }

                    }

                    // This step passes the entry just handled, including the end marker a block
                    // loop stopped on.
                    control++;
                }

                test = "Populate Tables";
                // Runs only after every entry is read, so PopulateTables receives Result together
                // with the DataSet merged from all table and MDX blocks.
                PopulateTables(Result, ds);

                // The extension check is case-insensitive through ToUpper, so "Sales.vdmv" and
                // "SALES.VDMVE" both mark the result as IsVoV.
                if (Result.ViewName.ToUpper().EndsWith(".VDMV") || Result.ViewName.ToUpper().EndsWith(".VDMVE"))
                {
                    Result.IsVoV = true;

                    // Blocks and job names are paired by index: block x is parsed with vovJobs[x]
                    // as its name. More blocks than names throws ArgumentOutOfRangeException,
                    // which is caught below; extra names are left unused. Each recursive call has
                    // its own try, so an error inside one job is logged there and that job's
                    // partial result is still added.
                    for (int x = 0; x <= dvgInfo.Count - 1; x++)
                    {
                        // A job whose name itself ends in .VDMV or .VDMVE is handled the same way,
                        // nesting the recursion one level deeper.
                        Result.VoVJobs.Add(LoadViewFromArray(dvgInfo[x], vovJobs[x]));
                    }
                }

                // Copying after the scan gives every parameter the final RedactQuery value,
                // whatever the order of the RedactQuery and Parameter entries.
                foreach (Parameter Param2 in Result.Parameters)
                {
                    Param2.RedactQuery = Result.RedactQuery;
                }

            }
            catch (Exception Ex)
            {
                // The message gives the last section label reached and the exception text. The
                // error is logged instead of rethrown, and the steps after the failure point, such
                // as PopulateTables and the RedactQuery copy, are skipped.
                LoggingExtension.LogApplication(logger, $"{nameof(ViewService)} | Error reading View Definition at location: {test}.  Error: {Ex.Message}", "Executions", "Error", currentUserId);
            }
        }
        // Returned in every case: complete on success, partly filled after a logged error, or
        // nearly empty when reportName was empty.
        return Result;
    }
}
