/*
 * Renders a panel with a DevExtreme toolbar above a single-selection grid of ReportManagement
 * rows, whose data comes from the Management controller. The toolbar holds three action buttons,
 * which start disabled, and a title. The buttons and the grid pass their events to client-side
 * View functions by name, so those script functions have to exist on the page. ExecuteAsync writes
 * the markup top to bottom, and each toolbar template sends its output to its own writer through
 * PushWriter and PopWriter.
 */
namespace SolriLor.Models.Management.Partials
{
    #line hidden
    #nullable restore
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::DevExtreme.AspNet.Mvc;
#nullable restore
#line 1 "/Views/Management/Partials/_ReportsManagement.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Views/Management/Partials/_ReportsManagement.cshtml"
using SolriLor.Models.Management;

#line default
#line hidden
#nullable disable

    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"c57a3a6e35862aa969a5a7fab5fc9dc3a62d34b0", @"/Views/Management/Partials/_ReportsManagement.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__ReportsManagement : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Output order matters: the divs opened by the literals at 38 and 105 are closed by the
        /// one at 189, so the three literals must stay balanced around the toolbar and grid writes.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<div class=\"row\">\r\n\t<div class=\"col-12\">\r\n\t\t");
#nullable restore
#line 5 "/Views/Management/Partials/_ReportsManagement.cshtml"
     // Items render in the order they are added. The button group sits Before and may move into
     // the overflow menu when space runs short, while the title sits After with Never, so it
     // always stays on the bar.
     Write(Html.DevExtreme().Toolbar()
					.ID("toolbarGridDx")
					.ElementAttr("style", "margin-top: -10px;")
					.Width("100%")
					.Items(items =>
					{
						items.Add()
							.Template(new RazorBlock(item => new HelperResult(async writer =>
							{
								// Redirects Write and WriteLiteral into the template's writer so
								// the buttons land inside the toolbar item; the PopWriter at 85
								// must pair with it, or later page output would go to the wrong
								// writer.
								PushWriter(writer);
								WriteLiteral("\r\n\t\t\t\t\t<div class=\"title\">\r\n\t\t\t\t\t\t\t<label> Execute </label>\r\n\t\t\t\t\t</div>\r\n\t\t\t\t\t<div id=\"toolbarDisplayDx\">\r\n\t\t\t\t\t\t");
								// All three buttons render disabled, and client script finds and
								// toggles them by these IDs.
								Write(Html.DevExtreme().Button()
										.ID("editRowManagmentDx")
										.Type(ButtonType.Default)
										.Disabled(true)
										.Text("Edit Selected")
										.Icon("edit")
										.Height("60px")
										.Width("100px")
										.OnClick("(e)=> {View.ReportsManagementEdit(e);}")
									);
								WriteLiteral("\r\n\t\t\t\t\t\t");
								Write(Html.DevExtreme().Button()
										.ID("cancelRowManagmentDx")
										.Type(ButtonType.Default)
										.Disabled(true)
										.Text("Cancel")
										.Icon("revert")
										.Height("60px")
										.Width("100px")
										.OnClick("(e)=> {View.ReportsManagementCancel(e);}")
									);
								WriteLiteral("\r\n\t\t\t\t\t\t");
								Write(Html.DevExtreme().Button()
										.ID("deleteRowManagmentDx")
										.Type(ButtonType.Default)
										.Disabled(true)
										.Text("Delete Selected")
										.Icon("trash")
										.Height("60px")
										.Width("100px")
										.OnClick("(e)=> {View.ReportsManagementDelete(e);}")
									);
								WriteLiteral("\r\n\r\n\t\t\t\t\t</div>\r\n\t\t\t\t");
								PopWriter();
							})))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
							.Location(ToolbarItemLocation.Before);

						items.Add()
							.Template(new RazorBlock(item => new HelperResult(async writer =>
							{
								PushWriter(writer);
								// The title colour comes from the CSS variable --color-primary, so
								// it follows whatever the page stylesheet defines.
								WriteLiteral("<div class=\"toolbar-label\" style=\"font-size: 22px; color: var(--color-primary); \">Reports Management</div>");
								PopWriter();
							})))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Never)
							.Location(ToolbarItemLocation.After);
					})
				);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-12\">\r\n\t\t");
#nullable restore
#line 62 "/Views/Management/Partials/_ReportsManagement.cshtml"
     // Rows are loaded by POST from GetReportsManagement and identified by ViewId, which the
     // delete and update actions use to address a row. AddToken runs before every request. After a
     // removal, the grid with id assignmentGridDx is refreshed as well.
     Write(Html.DevExtreme().DataGrid<NorvaVel.Reports.Core.Models.ReportManagement>()
						.ID("reportsManagementGridDx")
						.Width("100%")
						.Height("435")
						.ElementAttr(new { @class = "dx-card wide-card" })
						.DataSource(d => d.Mvc()
							.Controller("Management")
							.LoadAction("GetReportsManagement")
							.DeleteAction("DelReportsManagement")
							.UpdateAction("UpdateReportsManagement")
							.Key("ViewId")
							.LoadMethod("POST")
							.UpdateMethod("POST")
							.OnRemoved("function(s,e) {$('#assignmentGridDx').dxDataGrid('instance').refresh();}")
							.OnBeforeSend("function(s,e) {AddToken(s,e);}")
						)
						.Editing(editing =>
						{
							// All built-in editing, deleting and adding is switched off, so the
							// grid shows no edit or delete controls of its own.
							editing
								.Mode(GridEditMode.Form)
								.AllowDeleting(false)
								.ConfirmDelete(false)
								.AllowUpdating(false)
								.AllowAdding(false);
						})
						.OnSelectionChanged("(e)=> {View.ReportsManagementOnSelectionChanged(e);}")
						.Selection(s =>
						{
							// At most one row can be selected, which matches the single-row "Edit
							// Selected" and "Delete Selected" buttons.
							s.Mode(SelectionMode.Single);
						})
						.FocusedRowEnabled(false)
						.ShowBorders(false)
						.FilterRow(f =>
						{
							f.Visible(true);
						})
						.ColumnAutoWidth(false)
						.AllowColumnResizing(true)
						.ColumnResizingMode(ColumnResizingMode.NextColumn)
						.ColumnHidingEnabled(false)
						.Columns(columns =>
						{
							// ViewId stays as a hidden column because it is the row key that the
							// data source relies on.
							columns.AddFor(m => m.ViewId).Visible(false);
							// Rows start sorted by Name, ascending.
							columns.AddFor(m => m.Name).Width(300).SortOrder(SortOrder.Asc).AllowEditing(false);
							columns.AddFor(m => m.Category);
							columns.AddFor(m => m.Description);
							// The empty caption is replaced by an icon header with a tooltip,
							// keeping these numeric columns narrow at 70 to 80 pixels.
							columns.AddFor(m => m.UseInAssignments).Caption("").HeaderCellTemplate(new JS("function (header, info) { $(\"<div style='font-size: 16px;' class='dx-icon-folder dx-link-icon' title='Assignments number'></div>\").appendTo(header); }")).MinWidth(80).Width(70).AllowEditing(false);
							columns.AddFor(m => m.UseInStorages).Caption("").HeaderCellTemplate(new JS("function (header, info) { $(\"<div style='font-size: 16px;' class='dx-icon-floppy dx-link-icon' title='Storages number'></div>\").appendTo(header); }")).MinWidth(80).Width(70).AllowEditing(false);
						})
						.OnRowUpdating(new RazorBlock(item => new HelperResult(async writer =>
						{
							PushWriter(writer);
							// Merges the old row into the changes so an update sends the whole
							// row. For example, oldData {Name:"A", Category:"X"} plus newData
							// {Category:"Y"} gives {Name:"A", Category:"Y"}.
							WriteLiteral("\r\n\t\t\t\t  function (options) {\r\n\t\t\t\t\toptions.newData = $.extend({}, options.oldData, options.newData);\r\n\t\t\t\t}\r\n\t\t\t");
							PopWriter();
						})))
						.GroupPanel(g =>
						{
							g.Visible(false);
						})
						.Grouping(g =>
						{
							g.AllowCollapsing(false);
						})
						.FilterPanel(f =>
						{
							f.Visible(false);
						})
						.HeaderFilter(f =>
						{
							f.Visible(true);
						})
						.RemoteOperations(true)
						.Scrolling(s =>
						{
							// With remote operations on, rows are fetched in pages as the user
							// scrolls through the fixed 435-pixel viewport, rather than all at
							// once.
							s.Mode(GridScrollingMode.Virtual).RowRenderingMode(GridRowRenderingMode.Virtual);
						})
					);

#line default
#line hidden
#nullable disable
            // Closes the grid column and the outer row opened at 38.
            WriteLiteral("\r\n\t</div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These properties are set by the Razor runtime through dependency injection before
        /// ExecuteAsync runs. Html is the one the DevExtreme builders above depend on.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
