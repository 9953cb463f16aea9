/*
 * Renders the defined-fields management view: a DevExtreme toolbar with a title and Add, Edit
 * Selected and Delete Selected buttons, followed by a single-selection data grid of DefinedField
 * rows. The grid is bound to the Management controller's load, update, insert and delete actions.
 * The toolbar buttons and the grid's selection-changed event call client-side View functions. Edit
 * and Delete start disabled, and nothing in this markup enables them. Every data request goes
 * through AddToken before it is sent. With remote operations on, filtering, sorting and paging run
 * on the server, and scrolling is virtual.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials
{
    using global::System;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::DevExtreme.AspNet.Mvc;
    using global::DevExtreme.AspNet.Mvc.Builders;
    using NorvaVel.Reports.Core.Models.DefineFields;

    public class Views_Management_Partials__DefinedFields : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the toolbar first and then the grid into the page's current writer. Nothing in
        /// the method is awaited, which is why warning 1998 is switched off around it.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            Write(Html.DevExtreme().Toolbar()
                .ID("toolbarGridDx")
                .Width("100%")
                .Items(items => {
                    // The template pushes the writer that the toolbar hands it, so the
                    // WriteLiteral and Write calls below land in the toolbar item rather than in
                    // the page. PopWriter at the end restores the page writer; without it, the
                    // rest of the page would go into the template.
                    items.Add().Template(new RazorBlock(item => new HelperResult(async writer =>
                    {
                        PushWriter(writer);
                        WriteLiteral("\r\n\t\t\t\t\t<div class=\"title\">\r\n\t\t\t\t\t\t\t<label> Execute </label>\r\n\t\t\t\t\t</div>\r\n\t\t\t\t\t<div id=\"toolbarDisplayDx\">\r\n\t\t\t\t\t\t\t\t\t\t\t");
                        // Add is the only button enabled on first render. It does not use the
                        // grid's built-in add, which is hidden along with the grid's own toolbar.
                        Write(Html.DevExtreme().Button()
                            .ID("AddDefinedFieldDx")
                            .Type(ButtonType.Default)
                            .Disabled(false)
                            .Text("Add")
                            .Icon("add")
                            .Height("60px")
                            .Width("100px")
                            .OnClick("(e)=> {View.DefinedFieldGridAdd(e);}"));
                        WriteLiteral("\r\n\t\t\t\t\t\t");
                        // Edit and Delete start disabled because no row is selected when the view
                        // first renders.
                        Write(Html.DevExtreme().Button()
                            .ID("editDefinedFieldDx")
                            .Type(ButtonType.Default)
                            .Disabled(true)
                            .Text("Edit Selected")
                            .Icon("edit")
                            .Height("60px")
                            .Width("100px")
                            .OnClick("(e)=> {View.DefinedFieldGridEdit(e);}"));
                        WriteLiteral("\r\n\r\n\t\t\t\t\t\t");
                        Write(Html.DevExtreme().Button()
                            .ID("deleteDefinedFieldDx")
                            .Type(ButtonType.Default)
                            .Disabled(true)
                            .Text("Delete Selected")
                            .Icon("trash")
                            .Height("60px")
                            .Width("100px")
                            .OnClick("(e)=> {View.DefinedFieldGridDelete(e);}"));
                        WriteLiteral("\r\n\r\n\t\t\t\t\t</div>\r\n\t\t\t\t");
                        PopWriter();
                    })))
                    .LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
                    .Location(ToolbarItemLocation.Before);
                    items.Add().Template(new RazorBlock(item => new HelperResult(async writer =>
                    {
                        PushWriter(writer);
                        WriteLiteral("<div class=\"toolbar-label\" style=\"font-size: 22px; color: var(--color-primary); \">Defined Fields</div>");
                        PopWriter();
                    })))
                    .LocateInMenu(ToolbarItemLocateInMenuMode.Never)
                    .Location(ToolbarItemLocation.After);
                }));
            WriteLiteral("\r\n");
            // The key is Id, so update and delete requests identify a row by DefinedField.Id.
            // OnRemoved refreshes the grid after a delete so the list is reloaded from the server.
            Write(Html.DevExtreme().DataGrid<DefinedField>()
                .ID("definedFieldGridDx")
                .Width("100%")
                .ElementAttr("class", "dx-card wide-card")
                .DataSource(d => d.Mvc()
                    .Controller("Management")
                    .Key("Id")
                    .LoadAction("GetDefinedFields")
                    .LoadMethod("POST")
                    .UpdateAction("UpdateDefinedField")
                    .UpdateMethod("POST")
                    .InsertAction("AddDefinedField")
                    .DeleteAction("DelDefinedField")
                    .OnRemoved("function(s,e) {$('#definedFieldGridDx').dxDataGrid('instance').refresh();}")
                    .OnBeforeSend("function(s,e) {AddToken(s,e);}")
                )
                .Editing(editing =>
                {
                    // Form mode edits a whole row in a popup form. Only adding is allowed here, so
                    // the grid shows no built-in edit or delete controls and those actions go
                    // through the toolbar buttons instead.
                    editing.Mode(GridEditMode.Form);
                    // ConfirmDelete(false) turns off the grid's own delete prompt.
                    editing.AllowDeleting(false).ConfirmDelete(false);
                    editing.AllowUpdating(false);
                    editing.AllowAdding(true);
                })
                .Toolbar(t => {
                    // Hides and disables the grid's built-in toolbar, so the custom toolbar above
                    // is the only one shown.
                    t.Items(new DataGridToolbarItem[1]).Visible(false).Disabled(true);
                })
                .OnSelectionChanged("(e)=> {View.DefinedFieldGridOnSelectionChanged(e);}")
                .Selection(s => s.Mode(SelectionMode.Single))
                .FocusedRowEnabled(false)
                .ShowBorders(false)
                .FilterRow(f => f.Visible(true))
                .ColumnAutoWidth(false)
                .AllowColumnResizing(true)
                .ColumnResizingMode(ColumnResizingMode.NextColumn)
                .ColumnHidingEnabled(false)
                .Columns(columns =>
                {
                    // Id is hidden and read-only but stays in each row's data, where the key and
                    // the merged update below need it.
                    columns.AddFor(m => m.Id).Visible(false).AllowEditing(false);
                    // Rows are sorted ascending by Name by default. Name and QueryIdentifier must
                    // be filled in before the edit form accepts a row.
                    columns.AddFor(m => m.Name).Width(300).SortOrder(SortOrder.Asc).AllowEditing(true).FormItem(f => f.IsRequired(true));
                    columns.AddFor(m => m.QueryIdentifier).Width(300).FormItem(f => f.IsRequired(true));
                    columns.AddFor(m => m.Description);
                })
                .OnRowUpdating(new RazorBlock(item => new HelperResult(async writer =>
                {
                    PushWriter(writer);
                    // Merges old and new values so the update request carries the whole row
                    // instead of only the changed fields. For example, oldData {Id:5, Name:"A",
                    // Description:"x"} with newData {Name:"B"} becomes {Id:5, Name:"B",
                    // Description:"x"}.
                    WriteLiteral("\r\n\t\t\t\t  function (options) {\r\n\t\t\t\t\toptions.newData = $.extend({}, options.oldData, options.newData);\r\n\t\t\t\t}\r\n\t\t\t");
                    PopWriter();
                })))
                .GroupPanel(g => g.Visible(false))
                .Grouping(g => g.AllowCollapsing(false))
                .FilterPanel(f => f.Visible(false))
                .HeaderFilter(f => f.Visible(true))
                .RemoteOperations(true)
                .Scrolling(s => s.Mode(GridScrollingMode.Virtual).RowRenderingMode(GridRowRenderingMode.Virtual))
            );
            WriteLiteral("\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected helpers are assigned before ExecuteAsync runs. Html is the one this view
        /// uses to build every DevExtreme widget.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
