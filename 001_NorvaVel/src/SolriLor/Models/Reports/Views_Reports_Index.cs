/*
 * Renders the Reports index page for the current user: a header with All and Favorites scope
 * buttons, a search and view-switch bar, filter panels, a selected-report action area, and two
 * presentations of one report list, as cards and as a DevExtreme grid. ExecuteAsync writes the
 * markup in document order, mixing literal HTML with DevExtreme helper output and with role checks
 * made through the injected httpContext accessor. The grid loads its rows by POST from the Reports
 * controller's GetReportItems action and passes a showRoles value read from the rolesOnDx switch
 * when that switch was rendered. An inline script keeps the grid's height fitted to the
 * mainContent element. The Scripts section then adds reports-view.js and WRv10SignalR.js, in that
 * order.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Reports
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using System.Security.Claims;
    using NorvaVel.Reports.Web.Extensions;
    using NorvaVel.Reports.Core.Models;
    using DevExtreme.AspNet.Mvc;
    using NorvaVel.Reports.Web.Models;
    // Records SHA-256 checksums of the Index view and of the shared _ViewImports file that this
    // page class corresponds to.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8f9a9c63d7c4725fc183abc8cd60122ff2df6ad6eefc9e8bc6243eeaaab80c56", @"/Views/Reports/Index.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    #nullable restore
    internal sealed class Views_Reports_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    #nullable disable
    {
        /// <summary>
        /// Shared, immutable attribute values for the two script tags in the Scripts section: both
        /// tags reuse the type attribute, and each one gets its own src.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("type", "text/javascript", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/reports-view.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/WRv10SignalR.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs the tag helpers registered on the current execution context; one runner serves both
        /// script tags.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use so that it is bound to this page instance's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope; Begin and End must be called in
        /// pairs, because End hands back the context that was active before the matching Begin.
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
        /// <summary>
        /// Hold the tag helper instances for whichever script tag is being processed; each tag gets
        /// fresh instances from CreateTagHelper.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page body in one pass; the Menu and Scripts sections are only
        /// registered here with DefineSection, and the layout decides where their output goes.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // Scope the user-specific browser preference used to keep this page's favorites.
            var userId = Context.User?.FindFirstValue(ClaimTypes.NameIdentifier) ?? "anonymous";
            // Example: a user whose NameIdentifier claim is 42 gets webReports.reportFavorites.42,
            // while every request with no user or no such claim shares
            // webReports.reportFavorites.anonymous.
            string favoriteStorageKey = $"webReports.reportFavorites.{userId}";
            WriteLiteral("\r\n");
            // Emits the anti-forgery token into the page body; the grid's data source calls the
            // page-level AddToken function before each load request.
            Write(Html.AntiForgeryToken());
            // The inline script fits the grid to the space left in mainContent. Example: if
            // mainContent's bottom is at 900px, the grid's top at 200px and the bottom padding
            // 16px, the target is floor(900 - 200 - 16) = 684, and any space under 320px still
            // yields 320. A padding that parses to 0 or fails counts as 16. Height is reassigned
            // only when it is not a number or differs by more than one pixel, but updateDimensions
            // runs on every fit. Nothing is resized while wrReportGridPane is hidden or the grid
            // widget does not exist yet.
            WriteLiteral(@"

<script>
	var reportsViewportFitFrame = null;

	function fitReportsGridToViewport() {
		reportsViewportFitFrame = null;

		var gridPane = document.getElementById(""wrReportGridPane"");
		var mainContent = document.getElementById(""mainContent"");
		var grid = $(""#reportsGridDx"").dxDataGrid(""instance"");

		if (!gridPane || gridPane.hidden || !mainContent || !grid) {
			return;
		}

		var gridElement = grid.element && grid.element().get
			? grid.element().get(0)
			: null;

		if (!gridElement) {
			return;
		}

		var mainContentRect = mainContent.getBoundingClientRect();
		var gridRect = gridElement.getBoundingClientRect();
		var mainContentStyles = window.getComputedStyle(mainContent);
		var bottomPadding = parseFloat(mainContentStyles.paddingBottom) || 16;
		var availableHeight = Math.floor(mainContentRect.bottom - gridRect.top - bottomPadding);
		var targetHeight = Math.max(320, availableHeight);
		var currentHeight = parseFloat(grid.option(""height""));

		if (!Number.isFinite(currentHeight) || Math.abs(currentHeight - targetHeight) > 1) {
			grid.option(""height"", targetHeight);
		}

		grid.updateDimensions();
	}

	function scheduleReportsViewportFit() {
		if (reportsViewportFitFrame !== null) {
			window.cancelAnimationFrame(reportsViewportFitFrame);
		}

		reportsViewportFitFrame = window.requestAnimationFrame(fitReportsGridToViewport);
	}

	function reportsGridContentReady() {
		scheduleReportsViewportFit();
	}

	$(function () {
		$(window)
			.off(""resize.wrReportsViewport"")
			.on(""resize.wrReportsViewport"", scheduleReportsViewportFit);

		if (window.visualViewport) {
			window.visualViewport.addEventListener(""resize"", scheduleReportsViewportFit);
		}

		if (document.fonts && document.fonts.ready) {
			document.fonts.ready.then(scheduleReportsViewportFit);
		}

		scheduleReportsViewportFit();
	});
</script>

<div class=""wr-reports-overview"">
	<div class=""wr-page-header wr-reports-header"">
		<div>
			<h1>Reports</h1>
			<p>Find an");
            // Both scope counts are written as 0 here, and the All Reports button starts pressed;
            // nothing in this page sets the counts on the server.
            WriteLiteral(@"d run reports available to you.</p>
		</div>
	</div>

	<div class=""wr-report-scope"" role=""group"" aria-label=""Report collection"">
		<button type=""button"" id=""wrAllReportsScope"" aria-pressed=""true"">
			All Reports
			<span id=""wrAllReportsCount"" aria-label=""report count"">0</span>
		</button>
		<button type=""button"" id=""wrFavoriteReportsScope"" aria-pressed=""false"">
			<i class=""dx-icon-favorites"" aria-hidden=""true""></i>
			Favorites
			<span id=""wrFavoriteReportsCount"" aria-label=""favorite count"">0</span>
		</button>
	</div>
</div>

<div class=""wr-report-browser"" data-favorites-storage-key=""");
            // The per-user favorites key goes into a data attribute on the browser container;
            // Write HTML-encodes the value, so quotes in the claim value are escaped inside the
            // attribute.
            Write(favoriteStorageKey);
            // The view switch renders Grid as pressed and Cards as not pressed, matching the
            // visible grid pane and the hidden cards pane further down; keep these states in step
            // if the default view changes.
            WriteLiteral(@""">
	<div class=""wr-reports-controls"" aria-label=""Report display controls"">
		<label class=""wr-report-search"" for=""wrReportSearch"">
			<i class=""dx-icon-search"" aria-hidden=""true""></i>
			<input id=""wrReportSearch"" type=""search""
				   placeholder=""Search reports by name, description, category, or connection""
				   autocomplete=""off"" />
			<span id=""wrReportSearchActiveHint"" class=""wr-visually-hidden"">An active search limits the reports shown. Use Clear search or Clear all to restore every report.</span>
			<button type=""button"" id=""wrReportSearchClear"" aria-label=""Clear report search"">
				<i class=""dx-icon-close"" aria-hidden=""true""></i>
			</button>
		</label>
		<div class=""wr-view-switch"" role=""group"" aria-label=""Report view"">
			<span>View</span>
			<button type=""button"" id=""wrCardsViewButton"" data-view=""cards"" aria-pressed=""false"" title=""Card view"">
				<i class=""dx-icon-smalliconslayout"" aria-hidden=""true""></i>
				<span>Cards</span>
			</button>
			<button type=""button"" id=""wrGridView");
            // The Category, Report Type and Connection option containers are rendered empty; no
            // filter entries are produced on the server.
            WriteLiteral(@"Button"" data-view=""grid"" aria-pressed=""true"" title=""Grid view"">
				<i class=""dx-icon-detailslayout"" aria-hidden=""true""></i>
				<span>Grid</span>
			</button>
		</div>
	</div>
	<aside class=""wr-report-filters"" aria-label=""Filter reports"">
		<div class=""wr-filter-header"">
			<h2>Filter By</h2>
			<button type=""button"" id=""wrClearReportFilters"">Clear all</button>
		</div>
		<section class=""wr-filter-section"">
			<button type=""button"" class=""wr-filter-toggle"" aria-expanded=""true"" aria-controls=""wrCategoryFilters"">
				<span>Category</span>
				<i class=""dx-icon-chevronup"" aria-hidden=""true""></i>
			</button>
			<div class=""wr-filter-options"" id=""wrCategoryFilters""></div>
		</section>
		<section class=""wr-filter-section"">
			<button type=""button"" class=""wr-filter-toggle"" aria-expanded=""true"" aria-controls=""wrReportTypeFilters"">
				<span>Report Type</span>
				<i class=""dx-icon-chevronup"" aria-hidden=""true""></i>
			</button>
			<div class=""wr-filter-options"" id=""wrReportTypeFilters""></div>
		</section>
		<s");
            // The Run report button starts disabled, its menu hidden and the name set to Choose a
            // report, so the action area starts in a no-selection state.
            WriteLiteral(@"ection class=""wr-filter-section"">
			<button type=""button"" class=""wr-filter-toggle"" aria-expanded=""true"" aria-controls=""wrConnectionFilters"">
				<span>Connection</span>
				<i class=""dx-icon-chevronup"" aria-hidden=""true""></i>
			</button>
			<div class=""wr-filter-options"" id=""wrConnectionFilters""></div>
		</section>
	</aside>
	<div class=""wr-report-results"">
<section class=""wr-report-action-region"" aria-label=""Selected report actions"">
	<div class=""wr-report-selection-summary"">
		<div class=""wr-report-selection-copy"">
			<span class=""wr-report-selection-label"">Selected report</span>
			<strong id=""wrSelectedReportName"">Choose a report</strong>
			<span id=""wrSelectedReportDescription"" hidden></span>
			<span id=""wrSelectedReportHint"">Select a report to see its available outputs.</span>
		</div>
		<div class=""wr-selected-action-controls"">
");
            // The Include roles checkbox appears only when httpContext.IsAdmin() is true or both
            // IsInRole("Queue") and IsInRole("RoleAdmin") are true; the rolesOnDx switch below
            // uses the same test, so both controls appear together or not at all.
            if (httpContext.IsAdmin() || (httpContext.IsInRole("Queue") && httpContext.IsInRole("RoleAdmin")))
            {
                WriteLiteral(@"				<label class=""wr-role-toggle"" for=""wrIncludeRolesToggle"">
					<input type=""checkbox"" id=""wrIncludeRolesToggle"" />
					<span>Include roles</span>
				</label>
");
            }
            // The menu lists six commands by data-report-command value, detail, summary, finished,
            // visualize, download and queue, plus a message for when none apply; all of them are
            // rendered regardless of role, unlike the Queue toolbar button.
            WriteLiteral(@"			<div class=""wr-selected-run"">
				<button type=""button"" id=""wrSelectedRunButton"" aria-expanded=""false""
						aria-controls=""wrSelectedRunMenu"" disabled>
					<i class=""dx-icon-runner"" aria-hidden=""true""></i>
					<span>Run report</span>
					<i class=""dx-icon-chevronup wr-run-chevron"" aria-hidden=""true""></i>
				</button>
				<div class=""wr-run-menu"" id=""wrSelectedRunMenu"" role=""menu"" hidden>
					<button type=""button"" role=""menuitem"" data-report-command=""detail"">Detail Grid</button>
					<button type=""button"" role=""menuitem"" data-report-command=""summary"">Summary Grid</button>
					<button type=""button"" role=""menuitem"" data-report-command=""finished"">Finished Report</button>
					<button type=""button"" role=""menuitem"" data-report-command=""visualize"">Visualize</button>
					<button type=""button"" role=""menuitem"" data-report-command=""download"">Download</button>
					<button type=""button"" role=""menuitem"" data-report-command=""queue"">Queue</button>
					<span class=""wr-run-menu-empty"">No output options are available.</span>
				</div>
			</div>
		</div>
	</div>
<div class=""wr-action-command-source"" aria-hidden=""true"">
");
            // Builds a DevExtreme toolbar inside an aria-hidden container: the Run as and More
            // groups are always placed in the overflow menu on the after side, while the Report
            // actions label never moves to the menu and sits on the before side.
            Write(Html.DevExtreme().Toolbar()
                .ID("toolbarGridDx")
                .Width("100%")
                .Items(items =>
                {
                    items.Add()
                        .Template(new global::DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async __razor_template_writer =>
                        {
                            // Redirects Write and WriteLiteral into the template's writer until
                            // the matching PopWriter; a missing or extra pop would send the rest
                            // of the page to the wrong writer.
                            PushWriter(__razor_template_writer);
                            WriteLiteral("\r\n\t\t\t<div class=\"title\">\r\n\t\t\t\t\t<label> Run as </label>\r\n\t\t\t</div>\r\n\t\t\t<div id=\"toolbarDisplayDx\">\r\n\t\t\t\t\t");
                            // All four Run as buttons start disabled and share a fixed 60px by
                            // 100px size with the other toolbar buttons.
                            Write(Html.DevExtreme().Button()
                                .ID("detailCmdDx")
                                .Type(ButtonType.Normal)
                                .Disabled(true)
                                .Text("Detail Grid")
                                .Icon("smalliconslayout")
                                .Height("60px")
                                .Width("100px"));
                            WriteLiteral("\r\n\t\t\t\t\t");
                            Write(Html.DevExtreme().Button()
                                .ID("sumaryCmdDx")
                                .Type(ButtonType.Normal)
                                .Disabled(true)
                                .Text("Summary Grid")
                                .Icon("verticalalignbottom")
                                .Height("60px")
                                .Width("100px"));
                            WriteLiteral("\r\n\t\t\t\t\t");
                            Write(Html.DevExtreme().Button()
                                .ID("finishCmdDx")
                                .Type(ButtonType.Normal)
                                .Disabled(true)
                                .Text("Finished Report")
                                .Icon("chart")
                                .Height("60px")
                                .Width("100px"));
                            WriteLiteral("\r\n\t\t\t\t\t");
                            Write(Html.DevExtreme().Button()
                                .ID("")
                                .Type(ButtonType.Normal)
                                .Disabled(true)
                                .Text("Visualize")
                                .Icon("image")
                                .Height("60px")
                                .Width("100px"));
                            WriteLiteral("\r\n\r\n\t\t\t</div>\r\n\t\t");
                            PopWriter();
                        })))
                        .LocateInMenu(ToolbarItemLocateInMenuMode.Always)
                        .Location(ToolbarItemLocation.After);

                    items.Add()
                        .Template(new global::DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async __razor_template_writer =>
                        {
                            PushWriter(__razor_template_writer);
                            WriteLiteral("\r\n\t\t\t<div class=\"title\">\r\n\t\t\t\t\t<label> More </label>\r\n\t\t\t</div>\r\n\t\t\t<div id=\"toolbarDisplayDx\">\r\n\t\t\t\t\t");
                            // Download also starts disabled but uses the Default button type
                            // rather than Normal.
                            Write(Html.DevExtreme().Button()
                                .ID("downloadCmdDx")
                                .Type(ButtonType.Default)
                                .Disabled(true)
                                .Text("Download")
                                .Icon("download")
                                .Height("60px")
                                .Width("100px"));
                            WriteLiteral("\r\n\r\n");
                            // The Queue button needs only admin or the Queue role, a looser test
                            // than the roles switch below, and unlike the other buttons it is not
                            // created disabled.
                            if (httpContext.IsAdmin() || httpContext.IsInRole("Queue"))
                            {
                                Write(Html.DevExtreme().Button()
                                    .ID("queueCmdDx")
                                    .Type(ButtonType.Default)
                                    .Text("Queue")
                                    .Icon("hierarchy")
                                    .Height("60px")
                                    .Width("100px"));
                            }
                            if (httpContext.IsAdmin() || (httpContext.IsInRole("Queue") && httpContext.IsInRole("RoleAdmin")))
                            {
                                WriteLiteral("\t\t\t\t\t\t<div class=\"dx-button-content\" style=\"width: 100px; height:60px; padding: 6px 16px;\">\r\n\t\t\t\t\t\t\t <div class=\"dx-field\"  style=\"margin:0 0 0\">\r\n\t\t\t\t\t\t\t\t\t");
                                // rolesOnDx starts off; the grid's showRoles load parameter reads
                                // its value, so the parameter is false until the switch is turned
                                // on and null for users who never get the switch.
                                Write(Html.DevExtreme().Switch()
                                    .ID("rolesOnDx")
                                    .Value(false)
                                    .Disabled(false));
                                WriteLiteral("\r\n\r\n\t\t\t\t\t\t\t</div>\r\n\t\t\t\t\t\t\t<div style=\"height:24px;margin-top:18px;\">\r\n\t\t\t\t\t\t\t\t<span >Roles</span>\r\n\t\t\t\t\t\t\t</div>\r\n\t\t\t\t\t\t</div>\r\n");
                            }
                            WriteLiteral("\t\t\t</div>\r\n\t\t");
                            PopWriter();
                        })))
                        .LocateInMenu(ToolbarItemLocateInMenuMode.Always)
                        .Location(ToolbarItemLocation.After);

                    // The third item is a fixed label that always stays in the toolbar itself.
                    items.Add().Template(new global::DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async __razor_template_writer =>
                    {
                        PushWriter(__razor_template_writer);
                        WriteLiteral("<div class=\"toolbar-label wr-toolbar-context\">Report actions</div>");
                        PopWriter();
                    }))).LocateInMenu(ToolbarItemLocateInMenuMode.Never).Location(ToolbarItemLocation.Before);
                })
            );
            // The cards pane starts hidden, with its empty state hidden and no page text yet, so
            // the grid pane is the one shown first.
            WriteLiteral("\r\n</div>\r\n</section>\r\n<div class=\"wr-report-presentations\">\r\n\t<section id=\"wrReportCardsPane\" class=\"wr-report-pane\" aria-label=\"Report cards\" hidden>\r\n\t\t<div id=\"wrReportCards\" class=\"wr-report-cards\" role=\"list\"></div>\r\n\t\t<div id=\"wrReportCardsEmpty\" class=\"wr-report-empty\" hidden>\r\n\t\t\t<i class=\"dx-icon-search\" aria-hidden=\"true\"></i>\r\n\t\t\t<h2>No reports found</h2>\r\n\t\t\t<p>Try changing your search or grid filters.</p>\r\n\t\t</div>\r\n\t\t<div class=\"wr-card-pager\" id=\"wrCardPager\">\r\n\t\t\t<span id=\"wrCardPageInfo\" aria-live=\"polite\"></span>\r\n\t\t\t<div>\r\n\t\t\t\t<button type=\"button\" id=\"wrCardPrevious\" aria-label=\"Previous page\">\r\n\t\t\t\t\t<i class=\"dx-icon-chevronleft\" aria-hidden=\"true\"></i>\r\n\t\t\t\t</button>\r\n\t\t\t\t<button type=\"button\" id=\"wrCardNext\" aria-label=\"Next page\">\r\n\t\t\t\t\t<i class=\"dx-icon-chevronright\" aria-hidden=\"true\"></i>\r\n\t\t\t\t</button>\r\n\t\t\t</div>\r\n\t\t</div>\r\n\t</section>\r\n\t<section id=\"wrReportGridPane\" class=\"wr-report-pane\" aria-label=\"Report grid\">\r\n\t\t");
            // Rows come from a POST to Reports/GetReportItems and are keyed by ViewId,
            // ConnectionId and RoleId together, so two rows for the same view differ by connection
            // or role. Focus starts on row 0, and virtual scrolling is combined with 25-row paging
            // whose pager is hidden. Grid state is kept in localStorage under the single key
            // reportsGridDx, which every user of the browser shares, unlike the favorites key; a
            // restored state can override the column defaults below.
            Write(Html.DevExtreme().DataGrid<ReportItem>()
                .ID("reportsGridDx")
                .Width("100%")
                .ElementAttr("class", "dx-card wide-card")
                .LoadPanel(lp => lp.Enabled(true))
                .Scrolling(scrolling => scrolling
                    .Mode(GridScrollingMode.Virtual)
                    .RowRenderingMode(GridRowRenderingMode.Virtual))
                .DataSource(d => d.Mvc()
                    .Controller("Reports")
                    .LoadAction("GetReportItems")
                    .LoadMethod("POST")
                    .Key("ViewId", "ConnectionId", "RoleId")
                    .LoadParams(new { showRoles = new JS("function() { if($('#rolesOnDx').dxSwitch('instance')) { return $('#rolesOnDx').dxSwitch('instance').option('value');} else { return null;}}") })
                    .OnBeforeSend("function(s,e) {AddToken(s,e);}")
                )
                .ShowBorders(false)
                .FilterRow(f => f.Visible(false))
                .FocusedRowEnabled(true)
                .FocusedRowIndex(0)
                .ColumnAutoWidth(false)
                .ColumnHidingEnabled(true)
                .AllowColumnResizing(true)
                .ColumnResizingMode(ColumnResizingMode.Widget)
                .ColumnChooser(c => c.Enabled(true))
                .WordWrapEnabled(true)
                .AllowColumnReordering(true)
                .StateStoring(s => s.Enabled(true).Type(StateStoringType.LocalStorage).StorageKey("reportsGridDx"))
                .Columns(columns =>
                {
                    // The Favorite column is pinned, has no data field, and is kept out of
                    // filtering, sorting, reordering and the column chooser, so users cannot move
                    // or hide it.
                    columns.Add()
                        .Name("Favorite")
                        .Caption("Favorite")
                        .Width("54px")
                        .Fixed(true)
                        .AllowFiltering(false)
                        .AllowSorting(false)
                        .AllowReordering(false)
                        .ShowInColumnChooser(false);

                    // Name is the only column given a default sort, ascending.
                    columns.AddFor(m => m.Name).Width("300px").SortOrder(SortOrder.Asc);
                    // ViewId, ConnectionId and RoleId stay in the row data because together they
                    // form the grid key, but none of them can be shown from the column chooser.
                    columns.AddFor(m => m.ViewId).Visible(false).ShowInColumnChooser(false);
                    columns.AddFor(m => m.ConnectionName).Width("200px");
                    // Role is hidden by default but offered in the column chooser.
                    columns.AddFor(m => m.Role).Visible(false).Width("170px").ShowInColumnChooser(true);
                    // With column hiding on, lower priority hides first as the width shrinks:
                    // Description (0) goes before Category (1), and columns without a priority
                    // stay visible.
                    columns.AddFor(m => m.Category).Width("300px").HidingPriority(1);
                    columns.AddFor(m => m.Description).HidingPriority(0);
                    // Type is hidden and cannot be chosen, but it remains in each loaded row.
                    columns.AddFor(m => m.Type).Visible(false).ShowInColumnChooser(false);
                    columns.AddFor(m => m.ConnectionId).Visible(false).ShowInColumnChooser(false);
                    columns.AddFor(m => m.RoleId).Visible(false).ShowInColumnChooser(false);
                }
                )
                .GroupPanel(g => g.Visible(false))
                .Grouping(g => g.AllowCollapsing(true))
                .FilterPanel(f => f.Visible(true))
                .HeaderFilter(f => f.Visible(true))
                .Paging(p => p.Enabled(true).PageSize(25))
                .Pager(p => p.Visible(false))
                .RowAlternationEnabled(true)
                .OnContentReady("reportsGridContentReady")
            );
            WriteLiteral("\r\n\t</section>\r\n</div>\r\n\t</div>\r\n</div>\r\n");
            // A shared loading overlay, hidden at the start; clicking outside it does not dismiss
            // it.
            Write(Html.DevExtreme().LoadPanel()
                .ID("loadingDx")
                .Visible(false)
                .ShowIndicator(true)
                .ShowPane(true)
                .Shading(true)
                .HideOnOutsideClick(false)
            );
            WriteLiteral("\r\n\r\n");
            // The parameters popup partial is rendered into the page body after the report
            // browser.
            await Html.RenderPartialAsync("~/Views/Reports/Partials/_ParametersPopup.cshtml");
            WriteLiteral("\r\n");
            // Registers the Menu section, wrapping the _Menu partial in a side-subnav container.
            DefineSection("Menu", async() => {
                WriteLiteral("\r\n\t<div class=\"side-subnav p-0\">\r\n");
                await Html.RenderPartialAsync("~/Views/Reports/Partials/_Menu.cshtml");
                WriteLiteral("\t</div>\r\n");
            }
            );
            WriteLiteral("\r\n");
            // Registers the Scripts section with two script tags, reports-view.js first and
            // WRv10SignalR.js second; asp-append-version adds a content hash to each src, so a
            // changed file gets a new URL.
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n\r\n\t");
                // Opens a tag helper scope for the script element; the id string tells this tag
                // apart from the other one, and the empty body lambda gives the tag no content.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8f9a9c63d7c4725fc183abc8cd60122ff2df6ad6eefc9e8bc6243eeaaab80c5628232", async() => {
                }
                );
                // UrlResolutionTagHelper resolves the leading ~ in src to the application's base
                // path.
                __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Type = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_1.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
                __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                // Runs both tag helpers; if neither replaced the content, the tag's own empty body
                // becomes its content.
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                // Closes the scope and restores the previous execution context.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n\t");
                // Repeats the first tag's sequence, differing only in using the WRv10SignalR.js
                // src attribute.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8f9a9c63d7c4725fc183abc8cd60122ff2df6ad6eefc9e8bc6243eeaaab80c5630471", async() => {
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
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected into the page; the role checks call extension methods on this accessor rather
        /// than on Context.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        /// <summary>
        /// HTML helper used for the anti-forgery token, the DevExtreme builders and the partials.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
