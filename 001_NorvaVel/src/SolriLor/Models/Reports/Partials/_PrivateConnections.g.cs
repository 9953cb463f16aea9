#pragma warning disable 1591

namespace SolriLor.Models.Reports.Partials
{
    #line hidden
    using SolriLor;
    using SolriLor.Models;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Net.Http;
    using global::System.Security.Claims;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::DevExtreme.AspNet.Mvc;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"6340ec6b3e2f78b793f83fd69071c8de10076c46bc52332cccdad62df82f0adb", @"/Views/Reports/Partials/_PrivateConnections.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Reports/Partials/_PrivateConnections.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Reports_Partials__PrivateConnections : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 1 "/Views/Reports/Partials/_PrivateConnections.cshtml"
Write(Html.DevExtreme().Toolbar()
			.ID("toolbarGridDx")
			.Width("100%")
			.Items(items => {
                    items.Add()
                            .Template(new RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async templateWriter =>
                            {
                                PushWriter(templateWriter);
                                WriteLiteral("\r\n\t\t\t\t\t<div class=\"title\">\r\n\t\t\t\t\t\t\t<label> Execute </label>\r\n\t\t\t\t\t</div>\r\n\t\t\t\t\t<div id=\"toolbarDisplayDx\">\r\n\t\t\t\t\t\t");
                                Write(Html.DevExtreme().Button()
                                    .ID("setConnectionDx")
                                    .Type(ButtonType.Default)
                                    .Disabled(true)
                                    .Text("Set Connection")
                                    .Icon("edit")
                                    .OnClick("(e)=> {View.ConnectionPrivateGridEdit(e);}")
                                );
                                WriteLiteral("\r\n\r\n\t\t\t\t\t\t");
                                Write(Html.DevExtreme().Button()
                                    .ID("deleteConnectionDx")
                                    .Type(ButtonType.Default)
                                    .Disabled(true)
                                    .Text("Clear")
                                    .Icon("trash")
                                    .OnClick("(e)=> {View.ConnectionPrivateGridDelete(e);}")
                                );
                                WriteLiteral("\r\n\t\t\t\t\t\t");
                                Write(Html.DevExtreme().Button()
                                    .ID("")
                                    .Type(ButtonType.Default)
                                    .Disabled(true)
                                    .Text("Test Connection")
                                    .Icon("globe")
                                    .OnClick("(e)=> {View.TestConnectionPrivate(e);}")
                                );
                                WriteLiteral("\r\n\r\n\t\t\t\t\t</div>\r\n\t\t\t\t");
                                PopWriter();
                            })))
                            .LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
                            .Location(ToolbarItemLocation.Before);
                }
            )
);

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n");
#nullable restore
#line 48 "/Views/Reports/Partials/_PrivateConnections.cshtml"
Write(Html.DevExtreme().DataGrid<NorvaVel.Reports.Core.Models.Connections.ConnectionPrivateViewModel>()
			.ID("connectionPrivateGridDx")
			.Width("100%")
			.ElementAttr(new { @class = "dx-card wide-card" })
			.DataSource(d => d.Mvc()
				.Controller("Reports")
				.LoadAction("GetPrivateConnections")
				.DeleteAction("DeleteConnectionPrivate")
				.UpdateAction("UpdateConnectionPrivate")
				.Key("Id")
				.LoadMethod("POST")
				.UpdateMethod("POST")
				.OnRemoved(@"function(s,e) {DevExpress.ui.dialog.alert('Private Connection has been cleared.');$('#connectionPrivateGridDx').dxDataGrid('instance').refresh();}")
				.OnBeforeSend("function(s,e) {AddToken(s,e);}")
			)
			.Editing(editing =>
			{
				editing.Mode(GridEditMode.Form);
				editing.AllowDeleting(false).ConfirmDelete(false);
				editing.AllowUpdating(false);
				editing.AllowAdding(true);
			})
			.Toolbar(t => {t.Items(new DataGridToolbarItem[1]).Visible(false).Disabled(true); })
			.OnSelectionChanged("(e)=> {View.ConnectionPrivateGridOnSelectionChanged(e);}")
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
				columns.AddFor(m => m.Id).Visible(false).AllowEditing(false);
				columns.AddFor(m => m.ConnectionProfileId).Visible(false).AllowEditing(false);
				columns.AddFor(m => m.UserId).Visible(false).AllowEditing(false);
				columns.AddFor(m => m.Exists).Visible(true).AllowEditing(false).Caption("Defined").Width(100);
				columns.AddFor(m => m.ConnectionName).Width(300).SortOrder(SortOrder.Asc).AllowEditing(false);
				columns.AddFor(m => m.UserName).Width(150).AllowEditing(true).
						FormItem(f => f.IsRequired(true));
				columns.AddFor(m => m.Password).Width(150).AllowEditing(true).
						FormItem(f => f.IsRequired(true));
			})
			.OnRowUpdating(new RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async templateWriter =>
			{
				PushWriter(templateWriter);
				WriteLiteral("\r\n\t\t\t\t  function (options) {\r\n\t\t\t\t\toptions.newData = $.extend({}, options.oldData, options.newData);\r\n\t\t\t\t}\r\n\t\t\t");
				PopWriter();
			})))
			.OnEditorPreparing(new RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async templateWriter =>
			{
				PushWriter(templateWriter);
				WriteLiteral("\r\n\t\t\t\tfunction(e){\r\n\t\t\t\t\tif (e.dataField === 'UserName' || e.dataField === 'Password'){\r\n\t\t\t\t\t\te.editorOptions.value = null;\r\n\t\t\t\t\t}\r\n\t\t\t\t\tif(e.parentType == \"dataRow\" && e.dataField == \"Password\")  \r\n\t\t\t\t\t\te.editorOptions.mode = 'password'; \r\n\t\t\t\t}\r\n\t\t\t");
				PopWriter();
			})))
			.GroupPanel(g => g.Visible(false))
			.Grouping(g => g.AllowCollapsing(false))
			.FilterPanel(f => f.Visible(false))
			.HeaderFilter(f => f.Visible(true))
			.RemoteOperations(true)
			.Scrolling(s => s.Mode(GridScrollingMode.Virtual).RowRenderingMode(GridRowRenderingMode.Virtual))
);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
