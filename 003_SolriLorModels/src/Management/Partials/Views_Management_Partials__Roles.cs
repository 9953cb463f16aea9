/*
 * Renders the roles panel of the management page as a Razor page over a dynamic model: a
 * DevExtreme toolbar, then a role grid written right after it. The toolbar holds Add and Refresh
 * buttons and a centred "Roles" label. The grid loads, inserts and deletes roles through the
 * Management controller's GetRoles, AddRole and DeleteRole actions, all sent as POST. The buttons
 * get no click handlers in this markup, so the IDs "addRoleDx" and "refreshRoleDx" are the only
 * hooks page script has to reach them. Every grid request passes through the browser function
 * AddToken before it is sent.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#line 1 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Roles.cshtml"
using Microsoft.AspNetCore.Mvc.RazorPages;

#line default
#line hidden
#line 2 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Roles.cshtml"
using DevExtreme.AspNet.Mvc;

#line default
#line hidden
#line 3 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Roles.cshtml"

#line default
#line hidden
#line 4 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Roles.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
    using Microsoft.Extensions.Primitives;
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"6383c055e10ad3af3f89ddca03798d6fe306bd6c", @"/Views/Management/Partials/_Roles.cshtml")]
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__Roles : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Write puts the toolbar's markup and init script into the page output. LocateInMenu
            // Auto lets each button move into the overflow menu when the toolbar is too narrow to
            // show it.
            Write(Html.DevExtreme().Toolbar()
                .Width("100%")
                .Items(items => {
                    items.Add()
                        .Widget(w => w.Button()
                            .ID("addRoleDx")
                            .Icon("plus")
                            .Text("Add"))
                        .LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
                        .Location(ToolbarItemLocation.Before);
                    items.Add()
                        .Widget(w => w.Button()
                            .ID("refreshRoleDx")
                            .Icon("refresh")
                            .Text("Refresh"))
                        .LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
                        .Location(ToolbarItemLocation.Before);
                    // The label is a template item rather than a widget. With LocateInMenu Never
                    // it stays in the centre slot and never moves into the overflow menu.
                    items.Add()
                        .Template(
                #nullable restore
#line 15 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Roles.cshtml"
                            new RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async (writer) => {
                                // PushWriter sends the literal to the template's writer instead of
                                // the page's. PopWriter then restores the page writer; without it,
                                // later output would land inside the template.
                                PushWriter(writer);
                                WriteLiteral("<div class=\"toolbar-label\"><strong style=\"font-size:16px\">Roles</strong></div>");
                                PopWriter();
                            }))

                #line default
                #line hidden
#nullable disable
                        )
                        .LocateInMenu(ToolbarItemLocateInMenuMode.Never)
                        .Location(ToolbarItemLocation.Center);
                }));

            WriteLiteral("\r\n");
            // The grid is typed on Item so the AddFor lambdas below bind to its Id and Value
            // properties. Key("Id") makes each row's Id the key sent with a delete request.
            Write(Html.DevExtreme().DataGrid<Item>()
                .ID("roleGridDx")
                .ElementAttr(new { @class="dx-card wide-card"})
                .DataSource(d => d.Mvc()
                    .Controller("Management")
                    .LoadAction("GetRoles")
                    .LoadMethod("POST")
                    .InsertAction("AddRole")
                    .InsertMethod("POST")
                    .DeleteAction("DeleteRole")
                    .DeleteMethod("POST")
                    .Key("Id")
                    .OnBeforeSend(@"function(s,e) {AddToken(s,e);}")
                )
                .Editing(editing => {
                    // Grid-level updating and adding are off, so no edit or built-in add controls
                    // show. Deleting stays on, with ConfirmDelete asking the user before
                    // DeleteRole is posted.
                    editing.Mode(GridEditMode.Row)
                    .AllowUpdating(false)
                    .AllowAdding(false)
                        .UseIcons(false)
                    .AllowDeleting(true)
                        .UseIcons(true)
                        .ConfirmDelete(true)
                    .Popup(p => p.Title("Create role")
                        .ShowTitle(true)
                        .Width(400)
                        .Height(200)
                        .Position(pos => pos.My(HorizontalAlignment.Center, VerticalAlignment.Top)
                        .At(HorizontalAlignment.Center, VerticalAlignment.Top)
                        .Of(new JS("window"))))
                    .Form(form => form.Items(formItems => {
                        // The create form holds a single group with only the Value field, so a new
                        // role is entered as its Value alone.
                        formItems.AddGroup().Items(gi => gi.AddSimpleFor(m => m.Value));
                    }));
                })
                .ShowBorders(false)
                .FilterRow(f=>f.Visible(true))
                .FocusedRowEnabled(true)
                .FocusedRowIndex(0)             
                .Width("100%")
                .ColumnAutoWidth(true)
                .ColumnHidingEnabled(false)
                .Columns(columns => {
                    // Id is hidden and read-only but kept as a column, so the key value remains in
                    // the row data.
                    columns.AddFor(m => m.Id).Visible(false).AllowEditing(false);
                    columns.AddFor(m => m.Value).Caption("Role");
                    columns.Add()
                    .Type(GridCommandColumnType.Buttons)
                    .Buttons(b =>
                    {
                        // The custom button passes the grid's click event to View.AddUsersToRole.
                        // That event carries the clicked row.
                        b.Add()
                        .Hint("Add Users")
                        .Icon("edit")
                        .OnClick(@"function(e) {View.AddUsersToRole(e);}");
                        // This is the grid's built-in delete button, so it uses the Delete
                        // settings from the editing and data source setup above.
                        b.Add().Name(GridColumnButtonName.Delete);
                    });
                })
                .Paging(p=>p.PageSize(4))
                .Pager(p =>p.ShowPageSizeSelector(false)
                .AllowedPageSizes(new[] { 4, 8, 12 })
                .ShowInfo(true)));
        }

        #pragma warning restore 1998
        /// <summary>
        /// The Razor runtime sets these injected helpers when the page is activated; Html is what
        /// the DevExtreme builders above start from.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
