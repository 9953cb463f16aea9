/*
 * Renders the "Assigned Reports" panel: a toolbar with four buttons and a title, followed by a
 * multi-select grid of ReportItem rows. The grid fetches its rows by POSTing to the Management
 * controller's GetReportItems action, passing the client-side View.selectedRole as roleID. No
 * click handlers are attached to any button here, so client script has to locate them by ID. Both
 * widgets come from DevExtreme helpers that run on the injected Html property, so that property
 * must be set before ExecuteAsync runs.
 */
#pragma warning restore 1591

namespace SolriLor.Models.Management.Partials
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using DevExtreme.AspNet.Mvc;
    using NorvaVel.Reports.Database;
    using NorvaVel.Reports.Core;
    using NorvaVel.Reports.Core.Models;
    #nullable restore
    #line 1 "/Views/Management/Partials/_Reports.cshtml"
    using Microsoft.AspNetCore.Http;
    
    #line default
    #line hidden
    using Microsoft.AspNetCore.Mvc.Razor;
    using NorvaVel.Reports.Web;
    using DevExpress;
    using DevExpress.XtraReports;

    #line default
    #line hidden
    #nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"5f92d6e1bbf3d7ad2a048c43cdbd4eda0efee72c", @"/Views/Management/Partials/_Reports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__Reports : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the toolbar first and the grid second, so the toolbar appears above the grid in
        /// the page.
        /// </summary>
        public override async Task ExecuteAsync()
        {
#nullable restore
#line (1,12)-(17,2) 1 "/Views/Management/Partials/_Reports.cshtml"
Write(Html.DevExtreme().Toolbar().Width("100%").Items(items =>{
        // Every button uses LocateInMenu Auto, so on a narrow toolbar each button can move into an
        // overflow menu.
        items.Add().Widget(w => w.Button().
            ID("addAssignmentDx")
            .Icon("plus")
            .Text("Add"))
        .LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto)
        .Location(ToolbarItemLocation.Before);

        items.Add().Widget(w => w.Button()
            .ID("refreshAssignmentDx")
            .Icon("refresh")                
            .Text("Refresh"))
        .LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto)
        .Location(ToolbarItemLocation.Before);

        items.Add().Widget(w => w.Button()
            .ID("deleteAssignmentDx")
            .Text("Delete Selected")
            .Icon("trash"))
            .LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto)
            .Location(ToolbarItemLocation.Before);

        items.Add().Widget(w => w.Button()
            .ID("reportsManagementDx")
            .Text("Reports Management")
            .Icon("tableproperties"))
            .LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Auto)
            .Location(ToolbarItemLocation.Before);

        // The title uses LocateInMenu Never, so it stays in the center of the toolbar and never
        // moves into the overflow menu.
        items.Add().Template(new RazorBlock((object item) => new HelperResult(async (System.IO.TextWriter templateWriter) =>
            {
                // Sends output to the template's writer so the label markup goes into the toolbar
                // item instead of the main page; PopWriter switches the output back.
                PushWriter(templateWriter);
                WriteLiteral("<div class=\"toolbar-label\"><strong style=\"font-size:16px\">Assigned  Reports</strong></div>");
                PopWriter();
            })))
        .LocateInMenu(DevExtreme.AspNet.Mvc.ToolbarItemLocateInMenuMode.Never)
        .Location(ToolbarItemLocation.Center);

        }));

#line default
#line hidden
#nullable disable
// Adds a line break between the toolbar markup and the grid markup.
WriteLiteral("\r\n");
#nullable restore
#line (18,12)-(51,3) 1 "/Views/Management/Partials/_Reports.cshtml"
// Key("Id") has to match the hidden Id column, because row identity and selection depend on that
// key.
Write(Html.DevExtreme().DataGrid<ReportItem>()
    .ID("assignmentGridDx")
    .ElementAttr(new {@class = "dx-card wide-card" })
    .DataSource(d => d
            .Mvc()                
            .Controller("Management")
            .LoadAction("GetReportItems")
            .Key("Id")
            .LoadMethod("POST")
            .OnBeforeSend("function(s,e) {AddToken(s,e);}")
            .LoadParams(new{ roleID = new JS("function() {return View.selectedRole;}")})
    )
    .Editing(editing =>
    {
        // All three edit operations are turned off, so the grid can only show, filter, group and
        // select rows.
        editing.Mode(DevExtreme.AspNet.Mvc.GridEditMode.Row);
        editing.AllowDeleting(false);
        editing.AllowUpdating(false);
        editing.AllowAdding(false);
    })
    .ShowBorders(false)
    .FilterRow(f => f.Visible(true))
    .FocusedRowEnabled(false)
    .Selection(s => s.Mode(DevExtreme.AspNet.Mvc.SelectionMode.Multiple)) 
    .ColumnAutoWidth(true)
    .ColumnHidingEnabled(true)
    .Columns(columns =>
    {
        // Hidden from view, but still loaded so that each row has its Id key.
        columns.AddFor(m => m.Id).Visible(false);
        columns.AddFor(m => m.Name);
        columns.AddFor(m => m.ConnectionName);
        columns.AddFor(m => m.Type);
        columns.AddFor(m => m.Role);
        // Uses a short caption and a fixed 90px width so this column stays narrow while the other
        // columns size themselves automatically.
        columns.AddFor(m => m.Expiration).Caption("Exp.").Width("90px");
    })
    .GroupPanel(g => g.Visible(true))
    .Grouping(g => g.AllowCollapsing(true))
    .FilterPanel(f => f.Visible(false))
    .HeaderFilter(f => f.Visible(true))
    .Paging(p => p.PageSize(11))
    .Pager(p => p.ShowPageSizeSelector(false)
        .AllowedPageSizes(new[]{11,22}).ShowInfo(true))
    );

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        /// <summary>
        /// The DevExtreme helpers used in ExecuteAsync are called on this property, so it must be
        /// injected before the page renders.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
