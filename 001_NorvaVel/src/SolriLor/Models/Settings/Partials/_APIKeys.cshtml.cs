/*
 * Renders a read-only grid of API keys and a reusable multi-select list of users. The grid loads
 * its rows by POST from the Settings controller's GetAPIKeys action, sends sorting, filtering and
 * paging to the server, and passes row selection to View.APIGridOnSelectionChanged in page script.
 * The list is captured as a named template rather than written in place, so it appears only inside
 * whichever widget renders userIDForAPIKeysTemplateDx.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Settings.Partials
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using DevExtreme.AspNet.Mvc;
    using NorvaVel.Reports.Core.Models;
    #line default
    #line hidden
    #nullable restore
    #line (1,9)-(10,7) "/Views/Settings/Partials/_APIKeys.cshtml"


#line default
#line hidden
#nullable disable
    #nullable restore
    /// <summary>
    /// The checksums pair the page with its view file and the shared imports file; the Identifier
    /// is the view path used to locate it.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"06d57db787a03f258d846e32eccdaa9190820866752722b24f465a67cd75e41d", @"/Views/Settings/Partials/_APIKeys.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Settings/Partials/_APIKeys.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Settings_Partials__APIKeys : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// Writes the grid markup first, then registers the template; nothing here reads a model or
        /// options.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Rows are keyed by Id, the value DeleteAction sends to DeleteAPIKey. Every request
            // passes through the page's AddToken function before it is sent, and once a removal
            // completes, the OnRemoved handler shows an alert and refreshes apiGridDx so the rows
            // match the server again.
            Write(
#nullable restore
#line (6, 3) - (141, 6) 20 "/Views/Settings/Partials/_APIKeys.cshtml"
Html.DevExtreme().DataGrid<APIKeysViewModel>()
    .ID("apiGridDx")
    .Width("100%")
    .ElementAttr("class", "wide-card")
    .DataSource(d => d.Mvc()
        .Controller("Settings")
        .LoadAction("GetAPIKeys")
        .DeleteAction("DeleteAPIKey")
        .Key("Id")
        .LoadMethod("POST")
        .OnRemoved(new JS("function(s,e) {DevExpress.ui.dialog.alert('API Key has been removed.');$('#apiGridDx').dxDataGrid('instance').refresh();}").Value)
        .OnBeforeSend(new JS("function(s,e) {AddToken(s,e);}").Value)
    )
    .Editing(editing =>
    {
        // With adding, updating and deleting all switched off, the grid offers no built-in edit or
        // delete controls, and ConfirmDelete(false) also drops its own confirm dialog.
        editing.Mode(GridEditMode.Cell);
        editing.AllowDeleting(false).ConfirmDelete(false);
        editing.AllowUpdating(false);
        editing.AllowAdding(false);
    })
    .Toolbar(t => t.Items(new DataGridToolbarItem[1]).Visible(false).Disabled(true))
    .OnSelectionChanged(new JS("(e)=> {View.APIGridOnSelectionChanged(e);}").Value)
    .Selection(s => { s.Mode(SelectionMode.Multiple); })
    .FocusedRowEnabled(false)
    .ShowBorders(false)
    .FilterRow(f => { f.Visible(false); })
    .ColumnAutoWidth(false)
    .AllowColumnResizing(true)
    .ColumnResizingMode(ColumnResizingMode.NextColumn)
    .ColumnHidingEnabled(false)
    .Columns(columns => {
        // Id stays as a hidden column excluded from search. Name gives the default ascending sort,
        // and because RemoteOperations is on, that sort is sent to GetAPIKeys rather than applied
        // in the browser.
        columns.AddFor(m => m.Id).Visible(false).AllowEditing(false).AllowSearch(false);
        columns.AddFor(m => m.Name).Width(200).SortOrder(SortOrder.Asc);
        // Caption replaces the heading that would otherwise be taken from the property name.
        columns.AddFor(m => m.KeyTypeSummary).Width(170).Caption("Key Type");
        columns.AddFor(m => m.UserName).Width(300);
        columns.AddFor(m => m.Description).Width(300);
        columns.AddFor(m => m.PermissionSummary).Width(300).Caption("Permissions");
        columns.AddFor(m => m.AllowedHosts).Width(400);
        columns.AddFor(m => m.CreatedByName).Width(200).Caption("Created By");
        columns.AddFor(m => m.CreatedOn).Width(150);
        columns.AddFor(m => m.UpdatedByName).Width(200).Caption("Updated By");
        columns.AddFor(m => m.UpdatedOn).Width(150);

    })
    .GroupPanel(g => { g.Visible(false); })
    .Grouping(g => { g.AllowCollapsing(false); })
    .FilterPanel(f => { f.Visible(false); })
    .HeaderFilter(f => { f.Visible(true); })
    .RemoteOperations(true)
    .Scrolling(s => { s.Mode(GridScrollingMode.Virtual).RowRenderingMode(GridRowRenderingMode.Virtual); })
    .RowAlternationEnabled(true)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n\r\n");
            // Inside this using block, the list's markup goes into the named template instead of
            // the page, so it does not render here.
            using (Html.DevExtreme().NamedTemplate("userIDForAPIKeysTemplateDx"))
                            {
                // Here component is the widget that uses the template. The list takes that
                // widget's data source, pre-selects its current value, and on each selection
                // change writes the selected CurrentId keys back as its value; for example,
                // picking two users sets the value to an array of their two CurrentId keys. Users
                // are searched and shown by Email, matching any part of it, and more items load
                // only when the Next button is pressed.
                Write(
#nullable restore
#line (144, 5) - (159, 12) 20 "/Views/Settings/Partials/_APIKeys.cshtml"
     Html.DevExtreme().List()
        .ID("UserIDCtrlDx")
        .Height(300)
        .DataSource(new JS("component.getDataSource()"))
        .PageLoadMode(ListPageLoadMode.NextButton)
        .SelectedItemKeys(new JS("component.option(\"value\")"))
        .ShowSelectionControls(true)
        .SelectionMode(ListSelectionMode.Multiple)
        .SearchEnabled(true)
        .SearchMode(CollectionSearchMode.Contains)
        .SearchExpr("Email").DisplayExpr("Email").KeyExpr("CurrentId").ItemTemplate("<%- Email %>")
        .ScrollByContent(true).ScrollingEnabled(true).ShowScrollbar(ShowScrollbarMode.OnHover).UseNativeScrolling(true)
        .OnSelectionChanged(new JS("(e) => { var keys = e.component.option('selectedItemKeys'); component.option('value', keys); }").Value)

#line default
#line hidden
#nullable disable
                );
            }
        }
        #pragma warning restore 1998
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
