/*
 * Renders a log table as a DevExtreme DataGrid of Log rows, and the rows are fetched from the Logs
 * controller by the browser rather than during rendering. The page model is a pair of strings. The
 * first string is appended to the grid id, and the second picks which load action an
 * administrator's grid calls, while non-administrators always get their own logs. Every load sends
 * a start date and an end date, read at that moment from two date boxes that the surrounding page
 * must supply. A client-side handler colors the Log Type cells by their value.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Logs.Partials
{
    #line 1 "/Views/Logs/Partials/_Logs.cshtml"
    using System;

    #line default
    #line hidden
    #line 2 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 3 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 4 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 5 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 6 "/Views/Logs/Partials/_Logs.cshtml"
    using System.Net.NetworkInformation;

    #line default
    #line hidden
    #line 7 "/Views/Logs/Partials/_Logs.cshtml"
    using System.Security.Claims;

    #line default
    #line hidden
    #line 8 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 9 "/Views/Logs/Partials/_Logs.cshtml"
    using System.Threading.Tasks;

    #line default
    #line hidden
    #line 10 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExpress.AspNetCore;

    #line default
    #line hidden
    #line 11 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExpress.AspNetCore.Reporting.QueryBuilder;

    #line default
    #line hidden
    #line 12 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExpress.AspNetCore.Reporting.ReportDesigner;

    #line default
    #line hidden
    #line 13 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExpress.AspNetCore.Reporting.WebDocumentViewer;

    #line default
    #line hidden
    #line 14 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 15 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 16 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 17 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 18 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 19 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExpress.XtraReports.UI;

    #line default
    #line hidden
    #line 20 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExtreme.AspNet.Data;

    #line default
    #line hidden
    #line 21 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExtreme.AspNet.Mvc;

    #line default
    #line hidden
    #line 22 "/Views/Logs/Partials/_Logs.cshtml"
    using Microsoft.AspNetCore.Mvc.Rendering;

    #line default
    #line hidden
    #line 24 "/Views/Logs/Partials/_Logs.cshtml"
    using Microsoft.AspNetCore.Http;

    #line default
    #line hidden
    #line 25 "/Views/Logs/Partials/_Logs.cshtml"
    using Microsoft.AspNetCore.Http.Extensions;

    #line default
    #line hidden
    #line 26 "/Views/Logs/Partials/_Logs.cshtml"
    using Microsoft.AspNetCore.Http.Features;

    #line default
    #line hidden
    #line 27 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 28 "/Views/Logs/Partials/_Logs.cshtml"
    using Microsoft.AspNetCore.Http.Metadata;

    #line default
    #line hidden
    #line 29 "/Views/Logs/Partials/_Logs.cshtml"
    using Microsoft.Extensions.Primitives;

    #line default
    #line hidden
    #line 30 "/Views/Logs/Partials/_Logs.cshtml"
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    #line default
    #line hidden
    #line 31 "/Views/Logs/Partials/_Logs.cshtml"
    using NorvaVel.Reports.Web.Extensions;

    #line default
    #line hidden
    #line 32 "/Views/Logs/Partials/_Logs.cshtml"

    #line default
    #line hidden
    #line 33 "/Views/Logs/Partials/_Logs.cshtml"
    using Microsoft.Data.SqlClient;

    #line default
    #line hidden
    #line 34 "/Views/Logs/Partials/_Logs.cshtml"
    using NorvaVel.Reports.Database.Entities;

    #line default
    #line hidden
#nullable restore
    #line 1 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExtreme.AspNet.Mvc.Builders;

#line default
#line hidden
#nullable disable
#nullable restore
    #line 2 "/Views/Logs/Partials/_Logs.cshtml"
    using DevExtreme.AspNet.Mvc.Factories;

#line default
#line hidden
#nullable disable
#nullable restore
    #line 3 "/Views/Logs/Partials/_Logs.cshtml"

#line default
#line hidden
#nullable disable
    using Microsoft.AspNetCore.Mvc.Razor;
#line hidden
#pragma warning restore 1591

    /// <summary>
    /// Each attribute records a SHA1 hash of one Razor source this page was built from: this page's
    /// own markup and the shared view imports.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d2befcda0a5967bcc6450cd4f520abc2dd61a605", @"/Views/Logs/Partials/_Logs.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Logs_Partials__Logs : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<(System.String, System.String)>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the partial in one pass: two line breaks, then the grid markup, with nothing
        /// awaited. The startDate and endDate load parameters are JavaScript functions, not values.
        /// The browser calls them on every load and sends the current values of the dxDateBox
        /// widgets with ids startDate and endDate as ISO strings via toJSON. Both widgets must
        /// exist and hold a date before the grid first loads, or the toJSON call fails in the
        /// browser.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // These two line breaks precede the grid markup and affect only the HTML layout.
            WriteLiteral("\r\n");
            WriteLiteral("\r\n");
            // The grid id is "LogsGridDx" plus Model.Item1, so "Admin" yields LogsGridDxAdmin, and
            // two copies on one page need different first items. The data source is chosen in
            // order. If httpContext.IsAdmin() returns false, the grid loads GetCurrentUserLogs
            // whatever Item2 is. Otherwise Item2 "WebReports" selects GetLogsForWebReportsV10,
            // "Executions" selects GetLogsForApplication, and any other value, null included,
            // falls through to GetLogs. All four branches key rows by Id and pass the same date
            // parameters.
            Write(Html.DevExtreme().DataGrid<Log>()
                  .ID("LogsGridDx" + Model.Item1)
                  .ElementAttr(new { @class = "dx-card wide-card" })
                  .DataSource(d => !httpContext.IsAdmin() ? d.Mvc()
                      .Controller("Logs")
                      .LoadAction("GetCurrentUserLogs")
                      .Key("Id")
                      .LoadParams(new { startDate = new JS("function() {return  $('#startDate').dxDateBox('instance').option('value').toJSON();}"), endDate = new JS("function() {return  $('#endDate').dxDateBox('instance').option('value').toJSON();}") }) : Model.Item2 == "WebReports" ? d.Mvc()
                              .Controller("Logs")
                              .LoadAction("GetLogsForWebReportsV10")
                              .Key("Id")
                              .LoadParams(new { startDate = new JS("function() {return  $('#startDate').dxDateBox('instance').option('value').toJSON();}"), endDate = new JS("function() {return  $('#endDate').dxDateBox('instance').option('value').toJSON();}")}) : Model.Item2 == "Executions" ? d.Mvc()
                              .Controller("Logs")
                              .LoadAction("GetLogsForApplication")
                              .Key("Id")
                              .LoadParams(new { startDate = new JS("function() {return  $('#startDate').dxDateBox('instance').option('value').toJSON();}"), endDate = new JS("function() {return  $('#endDate').dxDateBox('instance').option('value').toJSON();}") }) : d.Mvc()
                              .Controller("Logs")
                              .LoadAction("GetLogs")
                              .Key("Id")
                              .LoadParams(new { startDate = new JS("function() {return  $('#startDate').dxDateBox('instance').option('value').toJSON();}"), endDate = new JS("function() {return  $('#endDate').dxDateBox('instance').option('value').toJSON();}") }))
                  .RowAlternationEnabled(true)
                  .ShowBorders(true)
                  .FilterRow(f => f.Visible(true))
                  .FocusedRowEnabled(false)
                  .Width("100%")
                  .Height("750px")
                  .ColumnAutoWidth(true)
                  .AllowColumnReordering(true)
                  .ColumnChooser(c => c.Enabled(true))
                  .ColumnFixing(cf => cf.Enabled(false))
                  .Columns(columns =>
                  {
                      // Id is hidden and cannot be shown from the column chooser, while the data
                      // source still keys rows by it.
                      columns.AddFor(m => m.Id).Visible(false).ShowInColumnChooser(false);
                      // Log Time is the only column with a preset sort, newest first, shown in
                      // 12-hour form with an AM/PM marker. Because remote operations are on, this
                      // sort is sent to the load action together with filters, grouping and the
                      // 50-row pages.
                      columns.AddFor(m => m.TimeStamp).Caption("Log Time").Fixed(true).Format("MM/dd/yyyy hh:mm:ss a").SortOrder(DevExtreme.AspNet.Mvc.SortOrder.Desc);
                      // The Log Type column binds to ErrorType, the field the cell-prepared
                      // handler matches before coloring.
                      columns.AddFor(m => m.ErrorType).Caption("Log Type").Fixed(true);
                      columns.AddFor(m => m.ErrorId);
                      columns.AddFor(m => m.Process);
                      // Binding through the User navigation gives this column the nested field
                      // User.UserName.
                      columns.AddFor(m => m.User.UserName).Caption("User");
                      columns.AddFor(m => m.ConnectionProfileID).Caption("Connection");
                      columns.AddFor(m => m.ViewId).Caption("View");
                      columns.AddFor(m => m.Message);
                      // Exception and ApplicationType start hidden but, unlike Id, can be turned
                      // on from the column chooser.
                      columns.AddFor(m => m.Exception).Visible(false).ShowInColumnChooser(true);
                      columns.AddFor(m => m.ApplicationType).Visible(false).ShowInColumnChooser(true);
                  })
                  .OnCellPrepared(new RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async (writer) =>
                  {
                      // Pushing the writer supplied for this block sends the literal below into
                      // the grid option instead of the page output. PopWriter must follow to
                      // restore the page writer.
                      PushWriter(writer);
                      // The script runs for each prepared cell but acts only on data rows in the
                      // ErrorType column. The four listed values become navy, red, green and
                      // orange in that order, and any other value becomes black. The comparisons
                      // use ===, so "info" in lower case is black. The script calls css on
                      // cellElement, so it relies on cellElement being a jQuery-wrapped element.
                      WriteLiteral("\r\n\t\tfunction (e) {\r\n\t\t\tif (e.rowType == 'data' && e.column.dataField == 'ErrorType') {\r\n\t\t\t\tif (e.data.ErrorType === 'Info') {\r\n\t\t\t\t\te.cellElement.css(\"color\", \"navy\");\r\n\t\t\t\t} else if (e.data.ErrorType === 'Error') {\r\n\t\t\t\t\te.cellElement.css(\"color\", \"red\");\r\n\t\t\t\t} else if (e.data.ErrorType === 'Success') {\r\n\t\t\t\t\te.cellElement.css(\"color\", \"green\");\r\n\t\t\t\t} else if (e.data.ErrorType === 'Warrning') {\r\n\t\t\t\t\te.cellElement.css(\"color\", \"orange\");\r\n\t\t\t\t} else {\r\n\t\t\t\t\te.cellElement.css(\"color\", \"black\");\r\n\t\t\t\t}\r\n\t\t\t}\r\n\t\t}\r\n\t");
                      PopWriter();
                  })))
                  .GroupPanel(gp => gp.Visible(true))
                  .FilterPanel(f => f.Visible(false))
                  .HeaderFilter(f => f.Visible(true))
                  .RemoteOperations(true)
                  .Scrolling(s => s.Mode(GridScrollingMode.Virtual).RowRenderingMode(GridRowRenderingMode.Virtual))
                  .Paging(p => p.Enabled(true).PageSize(50))
                  .Pager(p => p.Visible(true).ShowNavigationButtons(true).ShowPageSizeSelector(false).ShowInfo(true))
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// IsAdmin is called on this accessor to pick the data source, and it is set by injection
        /// before rendering.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Html is typed on the page's string pair model and supplies the DevExtreme() builder used
        /// above.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<(System.String, System.String)> Html { get; private set; }
    }
}
#pragma warning restore 1591
