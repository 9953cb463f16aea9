/*
 * Renders the system logs page. It writes an inline script that sizes and refreshes DevExtreme
 * data grids, a page header with an anti-forgery token, start and end date boxes, a refresh
 * button, and a tab panel whose tabs each render a logs partial view. IdentityExtensions.IsAdmin
 * is checked twice: once to pick the grid id array in the script and once to pick which tabs are
 * built, so the two lists must stay in the same order. ExecuteAsync writes all markup in document
 * order, while TextBlock and PartialBlock wrap text and partial renders into templates that the
 * tab panel invokes later. The Scripts section adds main.js through the script tag helper.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Logs
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor;
    using NorvaVel.Reports.Web;
    using NorvaVel.Reports.Web.Extensions;
    using NorvaVel.Reports.Core.Models;
    #nullable restore
    #line 1 "D:\NorvaVel.ReportFramework\1.0.0\NorvaVel.Reports.Web\Views\Logs\Index.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
    using Microsoft.AspNetCore.Razor.TagHelpers;
    #nullable restore
    #line 2 "D:\NorvaVel.ReportFramework\1.0.0\NorvaVel.Reports.Web\Views\Logs\Index.cshtml"
using DevExtreme.AspNet.Mvc;

#line default
#line hidden
#nullable disable
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    #nullable restore
    #line 3 "D:\NorvaVel.ReportFramework\1.0.0\NorvaVel.Reports.Web\Views\Logs\Index.cshtml"
using DevExtreme.AspNet.Mvc.Builders;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 4 "D:\NorvaVel.ReportFramework\1.0.0\NorvaVel.Reports.Web\Views\Logs\Index.cshtml"
using DevExtreme.AspNet.Mvc.Factories;

#line default
#line hidden
#nullable disable

    /// <summary>
    /// These attributes tie the class to the view path /Views/Logs/Index.cshtml and its
    /// _ViewImports file; the Razor hosting layer uses them to identify and locate the page.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"6be7c0a9c4f8e37986d9d7b24b78f2490090bac25478c1d05aa51607da7debe7", @"/Views/Logs/Index.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Logs/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Logs_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Holds the execution context of the tag helper element being rendered. It is replaced by
        /// Begin and restored by End on the scope manager, so nested elements do not overwrite each
        /// other.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily on first access and given the page's start and end writing-scope
        /// callbacks, so tag helper content is buffered separately from the page output.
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
        /// Builds a template that writes a fixed string. Pushing the writer supplied by the
        /// HelperResult routes WriteLiteral into the template's output instead of the page's, and
        /// PopWriter restores the page writer afterwards.
        /// </summary>
        private global::DevExtreme.AspNet.Mvc.RazorBlock TextBlock(string text)
        {
            return new global::DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(writer =>
            {
                PushWriter(writer);
                WriteLiteral(text);
                PopWriter();
                return Task.CompletedTask;
            }));
        }

        /// <summary>
        /// Builds a template that writes a line break, then awaits the given partial render, then
        /// writes the trailing whitespace. All three go into the same pushed writer, so PopWriter
        /// has to stay after the await or the partial's markup would land in the page writer.
        /// </summary>
        private global::DevExtreme.AspNet.Mvc.RazorBlock PartialBlock(Func<Task> renderPartial, string trailing)
        {
            return new global::DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async writer =>
            {
                PushWriter(writer);
                WriteLiteral("\r\n");
                await renderPartial();
                WriteLiteral(trailing);
                PopWriter();
            }));
        }

        /// <summary>
        /// Writes the page top to bottom. The script comes first so that its functions exist before
        /// the widgets that reference them in their handlers, and the Menu and Scripts sections are
        /// registered last for the layout to render.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // The grid id array written next is indexed by the tab panel's selectedIndex. Admins
            // get four ids in the same order as the four admin tabs added below, and everyone else
            // gets one id for the single User Logs tab.
            WriteLiteral("\r\n<script>\r\n\tvar logsGridIds = ");
            Write(Html.Raw(IdentityExtensions.IsAdmin(httpContext)
				? "['LogsGridDx1', 'LogsGridDx2', 'LogsGridDx3', 'ExceptionLogsGridDx']"
				: "['LogsGridDx4']"));
            // getActiveLogsGrid returns null when the selected tab's grid element is missing or
            // hidden (offsetParent is null), which keeps later sizing off grids that are not on
            // screen. An index with no matching id falls back to the first id.
            WriteLiteral(";\r\n\tvar logsRefreshToken = new Date().getTime();\r\n\tvar logsDateRangePinned = false;\r\n\tvar logsViewportFitFrame = null;\r\n\tvar logsViewportResizeObserver = null;\r\n\r\n\tfunction getActiveLogsGrid() {\r\n\t\tvar tabPanel = $('#logsContainerDx').dxTabPanel('instance');\r\n\t\tvar selectedIndex = tabPanel ? tabPanel.option('selectedIndex') : 0;\r\n\t\tvar gridId = logsGridIds[selectedIndex] || logsGridIds[0];\r\n\t\tvar gridElement = document.getElementById(gridId);\r\n\r\n\t\tif (!gridElement || gridElement.offsetParent === null) {\r\n\t\t\treturn null;\r\n\t\t}\r\n\r\n\t\treturn $('#' + gridId).dxDataGrid('instance');\r\n\t}\r\n\r\n\tfunction fitActiveLogsGridToViewport() {\r\n\t\tlogsViewportFitFrame = null;\r\n\r\n\t\tvar mainContent = document.getElementById('mainContent');\r\n\t\tvar grid = getActiveLogsGrid();\r\n\r\n\t\tif (!mainContent || !grid) {\r\n\t\t\treturn;\r\n\t\t}\r\n\r\n\t\tvar gridElement = grid.element && grid.element().get\r\n\t\t\t? grid.element().get(0)\r\n\t\t\t: null;\r\n\r\n\t\tif (!gridElement) {\r\n\t\t\treturn;\r\n\t\t}\r\n\r\n\t\tvar mainContentRect = mainContent.getBoundingClientRect();\r\n\t\tvar ");
            // The fit takes the space between the grid's top and mainContent's bottom, minus its
            // bottom padding (16 if unparsable), with a floor of 320. For example, with bottom
            // 900, top 200 and padding 16 the height is 684. The height is set only when it
            // differs by more than 1px, and scheduleLogsViewportFit cancels any pending frame so
            // several triggers in one frame run the fit once.
            WriteLiteral("gridRect = gridElement.getBoundingClientRect();\r\n\t\tvar mainContentStyles = window.getComputedStyle(mainContent);\r\n\t\tvar bottomPadding = parseFloat(mainContentStyles.paddingBottom) || 16;\r\n\t\tvar availableHeight = Math.floor(mainContentRect.bottom - gridRect.top - bottomPadding);\r\n\t\tvar targetHeight = Math.max(320, availableHeight);\r\n\t\tvar currentHeight = parseFloat(grid.option('height'));\r\n\r\n\t\tif (!Number.isFinite(currentHeight) || Math.abs(currentHeight - targetHeight) > 1) {\r\n\t\t\tgrid.option('height', targetHeight);\r\n\t\t}\r\n\r\n\t\tgrid.updateDimensions();\r\n\t}\r\n\r\n\tfunction scheduleLogsViewportFit() {\r\n\t\tif (logsViewportFitFrame !== null) {\r\n\t\t\twindow.cancelAnimationFrame(logsViewportFitFrame);\r\n\t\t}\r\n\r\n\t\tlogsViewportFitFrame = window.requestAnimationFrame(fitActiveLogsGridToViewport);\r\n\t}\r\n\r\n\tfunction logsGridContentReady() {\r\n\t\tscheduleLogsViewportFit();\r\n\t}\r\n\r\n\tfunction logsTabSelectionChanged() {\r\n\t\tscheduleLogsViewportFit();\r\n\r\n\t\t// The tab panel animates between items, so fit once more after the\r\n\t\t// selected ");
            // The resize handler is bound with a namespace and removed first, so rerunning
            // initialization does not stack handlers. The ResizeObserver watches the content area,
            // the header and the control blocks because any of them changing size moves the grid's
            // top or the available bottom.
            WriteLiteral("grid has reached its final visible dimensions.\r\n\t\twindow.setTimeout(scheduleLogsViewportFit, 250);\r\n\t}\r\n\r\n\tfunction initializeLogsViewportSizing() {\r\n\t\t$(window)\r\n\t\t\t.off('resize.wrLogsViewport')\r\n\t\t\t.on('resize.wrLogsViewport', scheduleLogsViewportFit);\r\n\r\n\t\tif (window.visualViewport) {\r\n\t\t\twindow.visualViewport.addEventListener('resize', scheduleLogsViewportFit);\r\n\t\t}\r\n\r\n\t\tif (window.ResizeObserver) {\r\n\t\t\tlogsViewportResizeObserver = new ResizeObserver(scheduleLogsViewportFit);\r\n\r\n\t\t\tvar mainContent = document.getElementById('mainContent');\r\n\t\t\tvar pageHeader = document.querySelector('.wr-page-header');\r\n\r\n\t\t\tif (mainContent) {\r\n\t\t\t\tlogsViewportResizeObserver.observe(mainContent);\r\n\t\t\t}\r\n\r\n\t\t\tif (pageHeader) {\r\n\t\t\t\tlogsViewportResizeObserver.observe(pageHeader);\r\n\t\t\t}\r\n\r\n\t\t\tdocument.querySelectorAll('.wr-logs-controls > .wr-date-control, .wr-logs-controls > .wr-page-controls-action')\r\n\t\t\t\t.forEach(function (element) {\r\n\t\t\t\t\tlogsViewportResizeObserver.observe(element);\r\n\t\t\t\t});\r\n\t\t}\r\n\r\n\t\tif (document.fonts &");
            // Sizing is refit once web fonts load, since text metrics can shift the header, and
            // once immediately on DOM ready. The exporting helper copies a grid into an ExcelJS
            // worksheet with autofilter enabled and saves the resulting buffer under the given
            // file name.
            WriteLiteral(@"& document.fonts.ready) {
			document.fonts.ready.then(scheduleLogsViewportFit);
		}

		scheduleLogsViewportFit();
	}

	function exporting(e, filename, worksheetname) {
		var workbook = new ExcelJS.Workbook();
		var worksheet = workbook.addWorksheet(worksheetname);

		DevExpress.excelExporter.exportDataGrid({
			component: e.component,
			worksheet: worksheet,
			autoFilterEnabled: true
		}).then(function () {
			workbook.xlsx.writeBuffer().then(function (buffer) {
				saveAs(new Blob([buffer], { type: 'application/octet-stream' }), filename);
			});
		});
	}

	function refreshLogsGrid(e) {
		var endDateBox = $('#endDate').dxDateBox('instance');
		if (!logsDateRangePinned && endDateBox) {
			endDateBox.option('value', new Date());
		}

		var tabPanel = $('#logsContainerDx').dxTabPanel('instance');
		var selectedIndex = tabPanel ? tabPanel.option('selectedIndex') : 0;
		var gridId = logsGridIds[selectedIndex] || logsGridIds[0];
		var gridElement = $('#' + gridId);

		if (!gridE");
            // Unless the user has pinned the range, refreshing moves the end date to now before
            // reloading. The button is disabled for the duration and re-enabled on completion, on
            // failure, or when a synchronous exception is rethrown, so it cannot stay stuck. The
            // store's raw data cache is cleared when that method exists, so the reload fetches
            // again rather than reusing cached rows.
            WriteLiteral(@"lement.length) {
			return;
		}

		var grid = gridElement.dxDataGrid('instance');
		if (!grid) {
			return;
		}

		var button = e && e.component ? e.component : $('#logsRefreshButtonDx').dxButton('instance');
		var enableButton = function () {
			if (button) {
				button.option('disabled', false);
			}
		};

		if (button) {
			button.option('disabled', true);
		}

		logsRefreshToken = new Date().getTime();

		var refreshResult;
		try {
			var dataSource = grid.getDataSource ? grid.getDataSource() : null;
			var store = dataSource && dataSource.store ? dataSource.store() : null;

			if (store && typeof store.clearRawDataCache === 'function') {
				store.clearRawDataCache();
			}

			refreshResult = dataSource && typeof dataSource.reload === 'function'
				? dataSource.reload()
				: grid.refresh();
		} catch (ex) {
			enableButton();
			throw ex;
		}

		if (refreshResult && typeof refreshResult.always === 'function') {
			refreshResult.always(enableButton);
		} else if ");
            // A jQuery-style promise is handled with always, a standard promise with then for both
            // outcomes, and any other result re-enables the button at once. logsDateRangeChanged
            // pins the range only when the change carries a browser event, so a value set through
            // option in refreshLogsGrid does not pin it.
            WriteLiteral(@"(refreshResult && typeof refreshResult.then === 'function') {
			refreshResult.then(enableButton, enableButton);
		} else {
			enableButton();
		}
	}

	function logsDateRangeChanged(e) {
		if (e && e.event) {
			logsDateRangePinned = true;
		}

		$('#logsContainerDx').dxTabPanel('instance').repaint();
		scheduleLogsViewportFit();
	}

	$(initializeLogsViewportSizing);
</script>

<div class=""wr-page-header"">
	<div>
		<h1>System Logs</h1>
		<p>Review application activity, report execution events, and exceptions.</p>
	</div>
</div>

");
            // Emits the anti-forgery token input ahead of the controls so requests made from the
            // page can include it.
            Write(Html.AntiForgeryToken());
            WriteLiteral("\r\n\r\n<section class=\"wr-menu-surface wr-logs-surface\" aria-label=\"System logs\">\r\n<div class=\"wr-page-controls wr-logs-controls\">\r\n\t<div class=\"wr-date-control\">\r\n\t\t<strong style=\"margin-right: 12px; white-space: nowrap;\">Start:</strong>\r\n\t\t<div>\r\n\t\t\t");
            // Start defaults to one day before the server's local time at render. Its change
            // handler repaints the tab panel and refits the grid.
            Write(Html.DevExtreme().DateBox()
                .ID("startDate")
                .Type(DateBoxType.DateTime)
                .Width("320px")
                .Value(DateTime.Now.AddDays(-1))
                .OnValueChanged(new JS("function(e) { logsDateRangeChanged(e); }").Value));

            WriteLiteral("\r\n\t\t</div>\r\n\t</div>\r\n\t<div class=\"wr-date-control\">\r\n\t\t<strong style=\"margin-right: 12px; white-space: nowrap;\">End:</strong>\r\n\t\t<div>\r\n\t\t\t");
            // End defaults to the server's local time at render. refreshLogsGrid advances it to
            // the browser's current time until the user edits a date.
            Write(Html.DevExtreme().DateBox()
                .ID("endDate")
                .Type(DateBoxType.DateTime)
                .Width("320px")
                .Value(DateTime.Now)
                .OnValueChanged(new JS("function(e) { logsDateRangeChanged(e); }").Value));

            WriteLiteral("\r\n\t\t</div>\r\n\t</div>\r\n\t<div class=\"wr-page-controls-action\">\r\n\t\t");
            // The click handler passes the button's event so refreshLogsGrid can disable this same
            // button while reloading.
            Write(Html.DevExtreme().Button()
                .ID("logsRefreshButtonDx")
                .Icon("refresh")
                .Text("Refresh")
                .Hint("Refresh logs")
                .OnClick(new JS("function(e) { refreshLogsGrid(e); }").Value));

            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"wr-logs-panel\">\r\n\t\t");
            // Loop is off and swiping is disabled, so tabs change only by clicking a header. The
            // animated transition is why logsTabSelectionChanged refits a second time after 250
            // ms.
            Write(Html.DevExtreme().TabPanel()
				.ID("logsContainerDx")
				.Width("100%")
				.SelectedIndex(0)
				.Loop(false)
				.AnimationEnabled(true)
				.SwipeEnabled(false)
				.OnSelectionChanged(new JS("function() { logsTabSelectionChanged(); }").Value)
				.Items((CollectionFactory<TabPanelItemBuilder> i) => {
					// This check must agree with the one that wrote logsGridIds, or the selected
					// index would point at the wrong grid id.
					if (IdentityExtensions.IsAdmin(httpContext))
					{
						// WEBREPORTS Web Reports
						i.Add().TabTemplate(TextBlock("WEBREPORTS")).Template(PartialBlock(
							() => Html.RenderPartialAsync("~/Views/Logs/Partials/_Logs.cshtml", ("1", "WebReports")), "\t\t\t\t\t"));

						// EXECUTIONS Report executions
						i.Add().TabTemplate(TextBlock("EXECUTIONS")).Template(PartialBlock(
							() => Html.RenderPartialAsync("~/Views/Logs/Partials/_Logs.cshtml", ("2", "Executions")), "\t\t\t\t\t"));

						// ALL
						i.Add().TabTemplate(TextBlock("ALL")).Template(PartialBlock(
							() => Html.RenderPartialAsync("~/Views/Logs/Partials/_Logs.cshtml", ("3", string.Empty)), "\t\t\t\t\t"));

						// EXCEPTIONS
						i.Add().TabTemplate(TextBlock("EXCEPTIONS")).Template(PartialBlock(
							() => Html.RenderPartialAsync("~/Views/Logs/Partials/_ExceptionLogs.cshtml"), "\t\t"));

						// Returning here keeps admins from also getting the User Logs tab,
						// preserving the four-entry order that logsGridIds expects.
						return;
					}

					// User Logs
					i.Add().TabTemplate(TextBlock("User Logs")).Template(PartialBlock(
						() => Html.RenderPartialAsync("~/Views/Logs/Partials/_Logs.cshtml", ("4", "User")), "\t\t\t\t\t"));
				}));
            WriteLiteral("\r\n\t</div>\r\n</div>\r\n</section>\r\n\r\n");
            // Registers an empty Menu section so a layout that expects it receives blank content
            // for this page.
            DefineSection("Menu", async() => {
                WriteLiteral("\r\n\r\n");
            }
            );
            WriteLiteral("\r\n");
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n\t");
                // Opens a tag helper scope for a script element with empty content. The helpers
                // added next receive its attributes before running.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "6be7c0a9c4f8e37986d9d7b24b78f2490090bac25478c1d05aa51607da7debe722325", async() => {
                }
                );
                // The URL resolution helper turns the "~/js/main.js" source into an
                // application-relative path.
                __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Type = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_1.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                // AppendVersion makes the script tag helper add a file-version query string to the
                // src, so browsers refetch main.js when the file changes.
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
                __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // When no helper supplied content, the element's own (empty) child content is
                // rendered before output.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                // End restores the previous execution context, which matters if this script were
                // nested inside another tag helper element.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// These properties are assigned by the view activator before ExecuteAsync runs. Despite
        /// its name, httpContext holds an IHttpContextAccessor, and it is what both IsAdmin calls
        /// receive.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// Shared by every render because the type and src values are fixed strings. Each is both
        /// copied into the script tag helper's properties and recorded on the execution context.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("type", "text/javascript", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/main.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #nullable restore
    }
}
#pragma warning restore 1591
