/*
 * Renders the Completed Reports page. In page order it writes an antiforgery field, an inline
 * script that fits the report grid to the space left in the main content area, a toolbar of report
 * commands, a start/end date range, the grid, a parameters popup, a load panel, and the Menu and
 * Scripts sections. The date boxes and the grid are linked on the client: changing either date
 * refreshes the grid, and each grid load reads both dates as request parameters. Grid
 * content-ready, window resize, visual-viewport resize and font loading all feed one
 * animation-frame scheduler that resizes the grid.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Reports
{
    #line hidden
    using System;
    using System.Linq;
    using System.Security.Claims;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Http;
    using SolriLor;
    using DevExtreme.AspNet.Mvc;

    #nullable restore
    #line (1,2)-(12,78) "/Views/_ViewImports.cshtml"
    using System;
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (3,2)-(12,78) "/Views/_ViewImports.cshtml"
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (4,2)-(12,78) "/Views/_ViewImports.cshtml"
    using System.IO;
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (5,2)-(12,78) "/Views/_ViewImports.cshtml"
    using System.Linq;
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (6,2)-(12,78) "/Views/_ViewImports.cshtml"
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (7,2)-(12,78) "/Views/_ViewImports.cshtml"
    using System.Net.Http;
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (8,2)-(12,78) "/Views/_ViewImports.cshtml"
    using System.Net.Http.Headers;
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (9,2)-(12,78) "/Views/_ViewImports.cshtml"
    using System.Security.Cryptography.X509Certificates;
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (10,2)-(12,78) "/Views/_ViewImports.cshtml"
    using System.Threading.Tasks;
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (11,2)-(12,78) "/Views/_ViewImports.cshtml"
    using Microsoft.AspNetCore.Http;
    
    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line (12,2)-(12,78) "/Views/_ViewImports.cshtml"
    using NorvaVel.Reports.Web.Extensions;
    
    #line default
    #line hidden
    #nullable disable
    // These attributes identify the page by its view path, /Views/Reports/Completed.cshtml, which
    // is the key the view runtime uses to find this class when that view is requested.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"34e31fa3df8a3816725fa50ee6a46dc60c407babffe06267893006e19befad88", @"/Views/Reports/Completed.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Reports/Completed.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Reports_Completed : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<
    #nullable restore
#line default
#line hidden
#nullable disable
    object
    #nullable restore
#line default
#line hidden
#nullable disable
    >
    #nullable restore
    {
        /// <summary>
        /// The tag-helper attribute values are static and read-only, so every render of this page
        /// shares them. Both script tags use _0 for their type, and each uses its own src value.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("type", "text/javascript", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/completed-view.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/WRv10SignalR.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the tag-helper context for the script tag being rendered. It is replaced on each
        /// Begin and restored on each End of the scope manager.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner is created per page instance and is reused for both script tags in the
        /// Scripts section.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is created lazily on first use and then kept, so both script tags
        /// share one manager. It is bound to this page's start and end writing scopes, which lets
        /// tag-helper bodies be captured apart from the main output.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page body in document order. The Menu and Scripts sections are only
        /// registered here; the layout decides where they render. Every Write call HTML-encodes its
        /// value unless the value is already HTML content, whereas WriteLiteral emits its text as
        /// is.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line (3,2)-(3,29) "/Views/Reports/Completed.cshtml"
// Emits the antiforgery hidden field near the top of the page, ahead of all the widgets.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
            // The fit routine clears the pending frame id first, so a later resize can schedule
            // again. Height is the main content's bottom minus the grid's top minus the bottom
            // padding, floored to at least 320. For example, with a bottom of 900, a top of 200
            // and 16px of padding, the height is 684. A padding of "0px" parses to 0, which is
            // falsy, so it falls back to 16. The height option is set only when it differs by more
            // than 1px or is not numeric, which avoids re-layout for sub-pixel noise.
            WriteLiteral("\r\n\r\n<script>\r\n\tvar completedViewportFitFrame = null;\r\n\r\n\tfunction fitCompletedGridToViewport() {\r\n\t\tcompletedViewportFitFrame = null;\r\n\r\n\t\tvar mainContent = document.getElementById(\"mainContent\");\r\n\t\tvar grid = $(\"#completedGridDx\").dxDataGrid(\"instance\");\r\n\r\n\t\tif (!mainContent || !grid) {\r\n\t\t\treturn;\r\n\t\t}\r\n\r\n\t\tvar gridElement = grid.element && grid.element().get\r\n\t\t\t? grid.element().get(0)\r\n\t\t\t: null;\r\n\r\n\t\tif (!gridElement) {\r\n\t\t\treturn;\r\n\t\t}\r\n\r\n\t\tvar mainContentRect = mainContent.getBoundingClientRect();\r\n\t\tvar gridRect = gridElement.getBoundingClientRect();\r\n\t\tvar mainContentStyles = window.getComputedStyle(mainContent);\r\n\t\tvar bottomPadding = parseFloat(mainContentStyles.paddingBottom) || 16;\r\n\t\tvar availableHeight = Math.floor(mainContentRect.bottom - gridRect.top - bottomPadding);\r\n\t\tvar targetHeight = Math.max(320, availableHeight);\r\n\t\tvar currentHeight = parseFloat(grid.option(\"height\"));\r\n\r\n\t\tif (!Number.isFinite(currentHeight) || Math.abs(currentHeight - targetHeight) > 1) {\r\n\t\t\tgrid.option(\"height\"");
            // Only one frame is ever pending: scheduling cancels the previous request, so a burst
            // of resize events yields one fit. The namespaced off/on pair keeps a repeated ready
            // callback from stacking duplicate window handlers. Fitting again after fonts load
            // covers text metrics that shift the grid's top. The closing markup opens the section
            // that the grid and the date controls are written into.
            WriteLiteral(", targetHeight);\r\n\t\t}\r\n\r\n\t\tgrid.updateDimensions();\r\n\t}\r\n\r\n\tfunction scheduleCompletedViewportFit() {\r\n\t\tif (completedViewportFitFrame !== null) {\r\n\t\t\twindow.cancelAnimationFrame(completedViewportFitFrame);\r\n\t\t}\r\n\r\n\t\tcompletedViewportFitFrame = window.requestAnimationFrame(fitCompletedGridToViewport);\r\n\t}\r\n\r\n\tfunction completedGridContentReady() {\r\n\t\tscheduleCompletedViewportFit();\r\n\t}\r\n\r\n\t$(function () {\r\n\t\t$(window)\r\n\t\t\t.off(\"resize.wrCompletedViewport\")\r\n\t\t\t.on(\"resize.wrCompletedViewport\", scheduleCompletedViewportFit);\r\n\r\n\t\tif (window.visualViewport) {\r\n\t\t\twindow.visualViewport.addEventListener(\"resize\", scheduleCompletedViewportFit);\r\n\t\t}\r\n\r\n\t\tif (document.fonts && document.fonts.ready) {\r\n\t\t\tdocument.fonts.ready.then(scheduleCompletedViewportFit);\r\n\t\t}\r\n\r\n\t\tscheduleCompletedViewportFit();\r\n\t});\r\n</script>\r\n\r\n<div class=\"wr-page-header\">\r\n\t<div>\r\n\t\t<h1>Completed Reports</h1>\r\n\t\t<p>Review, download, preview, or rerun generated report outputs.</p>\r\n\t</div>\r\n</div>\r\n<section class=\"wr-menu-surface wr-comma");
            WriteLiteral("nd-surface wr-completed-surface\" aria-label=\"Completed reports\">\r\n");
#nullable restore
#line (65,1)-(120,2) "/Views/Reports/Completed.cshtml"
// Builds the command toolbar. Items marked Before sit on the left, items marked After sit on the
// right, and LocateInMenu Auto moves items into an overflow menu when the toolbar is too narrow to
// show them all.
Write(Html.DevExtreme().Toolbar()
	.ID("toolbarGridDx")
	.Width("100%")
	.Items(items => 
	{
		// Each command button starts disabled, so none of them acts on page load until client
		// script enables it. The shared wr-completed-command class lets styles and scripts target
		// them all together.
		items.Add().Widget(w => w.Button()
		   .ID("detailCmdDx")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Normal)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("Detail Grid")
		   .Icon("smalliconslayout")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);
		items.Add().Widget(w => w.Button()
		   .ID("sumaryCmdDx")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Normal)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("Summary Grid")
		   .Icon("verticalalignbottom")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);
		items.Add().Widget(w => w.Button()
		   .ID("finishCmdDx")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Normal)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("Finished Report")
		   .Icon("chart")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);
		items.Add().Widget(w => w.Button()
		   .ID("")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Normal)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("Visualize")
		   .Icon("image")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);
		// From Download onward, the buttons use the Success type while still keeping the Text
		// styling mode.
		items.Add().Widget(w => w.Button()
		   .ID("downloadCmdDx")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Success)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("Download")
		   .Icon("download")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);
		items.Add().Widget(w => w.Button()
		   .ID("previewCmdDx")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Success)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("Preview")
		   .Icon("image")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);
		items.Add().Widget(w => w.Button()
		   .ID("parametersCmdDx")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Success)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("Parameters")
           .Icon("filter")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);
		items.Add().Widget(w => w.Button()
		   .ID("reReExcuteCmdDx")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Success)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("ReExecute")
		   .Icon("refresh")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);
		// Delete Selected is disabled at start, like the other commands. The grid allows single
		// selection only, so at most one row is ever selected.
		items.Add().Widget(w => w.Button()
		   .ID("deleteCompletedDx")
           .ElementAttr("class", "wr-completed-command")
           .Type(DevExtreme.AspNet.Mvc.ButtonType.Success)
		   .StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Text)
		   .Disabled(true)
		   .Text("Delete Selected")
		   .Icon("trash")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.Before);

		// The refresh button has no text, no type and no disabled flag, so unlike the command
		// buttons it is active from the first render.
		items.Add().Widget(w => w.Button()
			.ID("refreshUserDx")
			.Icon("refresh")).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.After);
		// The countdown label is rendered through a template. PushWriter sends the literal into
		// the template writer rather than the page, and PopWriter restores the page writer;
		// without this pair, the label would land in the page body instead of the toolbar item.
		// The starting value is 20.
		items.Add().Template(new DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async __razor_template_writer =>
			{
				PushWriter(__razor_template_writer);
				WriteLiteral("<div class=\"toolbar-label\">Next refresh in: <strong id=\"refreshTimeDx\">20</strong> sec.</div>");
				PopWriter();
			}))).LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto).Location(DevExtreme.AspNet.Mvc.ToolbarItemLocation.After);

	}));

#line default
#line hidden
#nullable disable
            // Opens the date-range controls, placed after the toolbar and before the grid.
            WriteLiteral("\r\n<div class=\"wr-page-controls wr-date-range-controls\">\r\n\t<div class=\"wr-date-control\">\r\n\t\t<strong>Start</strong>\r\n\t\t");
#nullable restore
#line (122,3)-(124,4) "/Views/Reports/Completed.cshtml"
// The start date defaults to three days before the server's current time. For a request made on
// day 10, it shows day 7. Any change refreshes the grid, which re-reads both dates.
Write(Html.DevExtreme().DateBox()
			.ID("startDate")
			.Type(DevExtreme.AspNet.Mvc.DateBoxType.Date)
			.Value(DateTime.Now.AddDays(-3))
			.OnValueChanged("function(e) { $('#completedGridDx').dxDataGrid('instance').refresh();}"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"wr-date-control\">\r\n\t\t<strong>End</strong>\r\n\t\t");
#nullable restore
#line (128,3)-(130,4) "/Views/Reports/Completed.cshtml"
// The end date defaults to one day after the server's current time, so a request made on day 10
// shows day 11, and reports created later on day 10 stay inside the range.
Write(Html.DevExtreme().DateBox()
			.ID("endDate")
			.Type(DevExtreme.AspNet.Mvc.DateBoxType.Date)
			.Value(DateTime.Now.AddDays(1))
			.OnValueChanged("function(e) { $('#completedGridDx').dxDataGrid('instance').refresh();}"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n</div>\r\n");
#nullable restore
#line (132,1)-(210,2) "/Views/Reports/Completed.cshtml"
// The grid lists DataStorageViewModel rows keyed by Id. They are loaded by POST from the Reports
// controller's GetCompletedItems action. The startDate and endDate parameters are functions, so
// each request reads the date boxes' current values and sends them through toJSON as ISO strings.
// AddToken is called on each request before it is sent.
Write(Html.DevExtreme().DataGrid<NorvaVel.Reports.Core.Models.DataStorageViewModel>()
 .ID("completedGridDx")
 .Width("100%")
 .ElementAttr(new { @class= "dx-card wide-card"})
 .LoadPanel(loadPanel=>{
	 // The built-in load panel is shown while data loads. It is separate from the page-level
	 // loadingDx panel.
	 loadPanel.Enabled(true);}
 )
 .Selection(s=> {s.Mode(DevExtreme.AspNet.Mvc.SelectionMode.Single);})
 .Scrolling(scrolling=>
                  {
	                 // Virtual scrolling fetches rows in pages of 25 as the user scrolls, which is
	                 // why the pager is hidden further down.
	                 scrolling.Mode(DevExtreme.AspNet.Mvc.GridScrollingMode.Virtual);
	                 scrolling.RowRenderingMode(DevExtreme.AspNet.Mvc.GridRowRenderingMode.Standard);
                  }
  )
  .DataSource(d => d.Mvc()
                .Controller("Reports")
                .LoadAction("GetCompletedItems")
	            .LoadMethod("POST")
                .Key("Id")
	            .LoadParams(new { startDate= new DevExtreme.AspNet.Mvc.JS("function() {return  $('#startDate').dxDateBox('instance').option('value').toJSON();}"), 
	                              endDate = new DevExtreme.AspNet.Mvc.JS("function() {return  $('#endDate').dxDateBox('instance').option('value').toJSON();}")})
		        .OnBeforeSend("function(s,e) {AddToken(s,e);}")
                )
 .Editing(editing => {editing.AllowDeleting(false);editing.AllowUpdating(false);editing.AllowAdding(false);})
 .ShowBorders(false)
 .FilterRow(f=>f.Visible(true))
 .FocusedRowEnabled(false)
 .FocusedRowIndex(0)
 .ColumnAutoWidth(false)
 .AllowColumnResizing(true)
 .ColumnResizingMode(DevExtreme.AspNet.Mvc.ColumnResizingMode.Widget)
 .ColumnHidingEnabled(false)
 .ColumnChooser(c=>c.Enabled(true))
 .AllowColumnReordering(true)
 .StateStoring(s=>s.Enabled(true).Type(DevExtreme.AspNet.Mvc.StateStoringType.LocalStorage).StorageKey("completedGridDxScheduleV3"))
 .Columns(columns => {
	 
	 // Id, IsDeleteEnabled and ReportViewId are declared as columns but are hidden and kept out of
	 // the column chooser, so users can never show them.
	 columns.AddFor(m => m.Id).Visible(false).ShowInColumnChooser(false);
	 columns.AddFor(m => m.IsDeleteEnabled).Visible(false).ShowInColumnChooser(false);
	 columns.AddFor(m => m.ReportViewId).Visible(false).ShowInColumnChooser(false);
	 // The UserName column exists only when IsAdmin returns true for the injected context
	 // accessor. For other users the column is never declared, not merely hidden.
	 if (httpContext.IsAdmin()) 
	 {
	     columns.AddFor(m => m.UserName);
	 }
	 // RoleName starts hidden but appears in the column chooser, so a user can turn it on; RoleId
	 // stays out of reach.
	 columns.AddFor(m => m.RoleName).Visible(false).ShowInColumnChooser(true);
	 columns.AddFor(m => m.RoleId).Visible(false).ShowInColumnChooser(false);
	 columns.AddFor(m => m.ReportName).Caption("Report");
	 columns.AddFor(m => m.ScheduleSubject).Caption("Schedule");
	 columns.AddFor(m => m.ConnectionProfileName).Caption("Connection Profile");
	 // Both date columns carry a descending sort so the newest rows come first. A saved grid state
	 // restored from local storage can replace this default.
	 columns.AddFor(m => m.CreationDate).Caption("Creation").Format("MM/dd/yyyy hh:mm:ss a").SortOrder(DevExtreme.AspNet.Mvc.SortOrder.Desc);
	 columns.AddFor(m => m.ExpirationDate).Caption("Expiration").Format("MM/dd/yyyy hh:mm:ss a").SortOrder(DevExtreme.AspNet.Mvc.SortOrder.Desc);
	 // ExportFileType is the last declared column, shown under the caption File.
	 columns.AddFor(m => m.ExportFileType).Caption("File").Visible(true);

  })
  .GroupPanel(g=>g.Visible(false))
  .Grouping(g => g.AllowCollapsing(true))
  .FilterPanel(f=>f.Visible(true))
  .HeaderFilter(f=>f.Visible(true))
  .Paging(p => p.Enabled(true).PageSize(25))
  .Pager(p=>p.Visible(false)) 
  .RowAlternationEnabled(true)  
  .OnContentReady("completedGridContentReady")
);

#line default
#line hidden
#nullable disable
            // Closes the section, so the popup, the load panel and the page sections all sit
            // outside the completed-reports surface.
            WriteLiteral("\r\n</section>\r\n");
#nullable restore
#line (212,1)-(261,2) "/Views/Reports/Completed.cshtml"
// The parameters popup starts hidden with shading. It does not close on outside clicks and has no
// built-in close button, so the button in its title template is the only close control defined
// here. The width is the smaller of 700px and the viewport minus 32px; a 500px viewport gives
// 468px.
Write(Html.DevExtreme()
 .Popup()
 .ID("parametersValuesPopup")
 .Width("min(700px, calc(100vw - 32px))")
 .Height("auto")
 .Position(pos =>
    {
	    // Aligns the popup's bottom center with the window's bottom center.
	    pos
	       .My(DevExtreme.AspNet.Mvc.HorizontalAlignment.Center, DevExtreme.AspNet.Mvc.VerticalAlignment.Bottom)
	       .At(DevExtreme.AspNet.Mvc.HorizontalAlignment.Center, DevExtreme.AspNet.Mvc.VerticalAlignment.Bottom)
	       .Of(new DevExtreme.AspNet.Mvc.JS("window"));
    })
 .ShowTitle(true)
 .Title("")
 .Visible(false)
 .Shading(true)
 .DragEnabled(false)
 .HideOnOutsideClick(false)
 .ShowCloseButton(false)
.TitleTemplate(new DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async __razor_template_writer =>
		{
			// The title template is captured through PushWriter and PopWriter, the same way as the
			// toolbar label, so its markup goes into the popup title and not the page.
			PushWriter(__razor_template_writer);
			WriteLiteral("\r\n\t\t\t<div class=\"wr-popup-heading wr-wizard-popup-heading\">\r\n\t\t\t\t<div class=\"wr-popup-heading-copy\">\r\n\t\t\t\t\t<strong>Parameters</strong>\r\n\t\t\t\t\t<span>Values used during query execution</span>\r\n\t\t\t\t</div>\r\n\t\t\t\t");
			// This close button hides the popup by looking up the parametersValuesPopup instance
			// by its element id.
			Write(Html.DevExtreme().Button()
					.ID("closeParametersValuesPopupDx")
					.ElementAttr("class", "wr-popup-close")
					.Hint("Close")
					.Icon("close")
					.StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Contained)
					.OnClick("function(e){ $('#parametersValuesPopup').dxPopup('instance').hide();}"));
			WriteLiteral("\r\n\t\t\t</div>\r\n\t\t");
			PopWriter();
		})))
);

#line default
#line hidden
#nullable disable
            // The load panel comes after the popup in the page. It starts hidden, and clicking
            // outside does not dismiss it.
            WriteLiteral("\r\n");
#nullable restore
#line (262,1)-(263,52) "/Views/Reports/Completed.cshtml"
Write(Html.DevExtreme().LoadPanel()
	.ID("loadingDx")
	.Visible(false)
	.ShowIndicator(true)
	.ShowPane(true)
	.Shading(true)
	.HideOnOutsideClick(false));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
            // The Menu section wraps the shared reports menu partial in a side subnav container.
            // The section body runs only when the layout renders Menu.
            DefineSection("Menu", async() => {
                WriteLiteral("\r\n\t<div class=\"side-subnav p-0\">\r\n");
#nullable restore
#line 265 "/Views/Reports/Completed.cshtml"
 // The partial is rendered into the current writer, so it appears between the section's opening
 // and closing div literals.
 await Html.RenderPartialAsync("~/Views/Reports/Partials/_Menu.cshtml");

#line default
#line hidden
#nullable disable
                WriteLiteral("\t</div>\r\n");
            }
            );
            WriteLiteral("\r\n");
            // The Scripts section loads completed-view.js and then WRv10SignalR.js, in that order,
            // through the script tag helper.
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n\t");
                // Begin pushes a new tag-helper context for a script tag with an empty body. The
                // unique id separates this tag's context from the second script's.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "34e31fa3df8a3816725fa50ee6a46dc60c407babffe06267893006e19befad8821213", async() => {
                }
                );
                // Both helpers are attached to the same context: one resolves the ~/ path, and the
                // other handles the src attribute and version appending.
                __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                // Type and Src are set on the helper and also recorded as context attributes, so
                // the rendered tag keeps them.
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Type = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_1.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                // With AppendVersion set, the script helper adds a version query to the src, so a
                // changed file gets a new URL.
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
                __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                // Runs the attached helpers. If none of them changed the content, the empty body
                // is rendered as the tag's content.
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                // Writes the finished script tag. End then pops the context; calling End before
                // Write would drop this tag's output context.
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n\t");
                // The second script tag repeats the same steps with the SignalR script's src.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "34e31fa3df8a3816725fa50ee6a46dc60c407babffe06267893006e19befad8823456", async() => {
                }
                );
                __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Type = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_2.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
                __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                // Writes the second script tag and ends its scope, leaving the scope manager as it
                // was before the section ran.
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
            }
            );
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// These properties are filled by the view activator before ExecuteAsync runs. httpContext
        /// is what the admin check reads, and Html drives every widget builder above.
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
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<
#nullable restore
#line default
#line hidden
#nullable disable
        object
#nullable restore
#line default
#line hidden
#nullable disable
        > Html { get; private set; }
    }
}
#pragma warning restore 1591
