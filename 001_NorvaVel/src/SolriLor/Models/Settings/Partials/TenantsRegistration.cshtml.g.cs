#pragma warning disable 1591

namespace SolriLor.Models.Settings.Partials
{
    #line default
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
#line 1 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\Settings\Partials\TenantsRegistration.cshtml"
using DevExpress.AspNetCore;

#line default
#line hidden
#nullable disable
    using DevExtreme.AspNet.Mvc;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.Extensions.Configuration;
#nullable restore
#line 1 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"
using NorvaVel.Reports.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Identity;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"
using System.Security.Claims;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"
using NorvaVel.Reports.Core;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"
using DevExpress.XtraReports.UI;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"
using DevExpress.Data;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"
using DevExtreme.AspNet;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"3f8cd415c3420d4095c76e1f406da78e7bbeed553ba197fdd606387636fca8e6", @"/Views/Settings/Partials/_TenantsRegistration.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Views/Settings/Partials/_TenantsRegistration.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Settings_Partials__TenantsRegistration : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<RegistrationViewModel>
    #nullable disable
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 3 "D:\Work\Programs to visual studio\NorvaVel.Reports\NorvaVel.Reports.Web\Views\Settings\Partials\TenantsRegistration.cshtml"
Write(Html.DevExtreme().DataGrid<TenantViewModel>()
    .ID("tenantsGridDx")
    .Width("100%")
    .ElementAttr(new { @class = "wide-card" })
    .DataSource(d => d.Mvc()
        .Controller("Settings")
        .LoadAction("GetTenantsRegistration")
        .Key("Id")
        .LoadMethod("POST")
        .OnBeforeSend(new JS("function(s,e) {AddToken(s,e);}").Value)
    )
    .Editing(editing =>
    {
        editing.AllowDeleting(false).ConfirmDelete(false);
        editing.AllowUpdating(false);
        editing.AllowAdding(false);
    })
    .Toolbar(t =>
    {
        t.Items(new DataGridToolbarItem[1]).Visible(false).Disabled(true);
    })
    .OnSelectionChanged(new JS("(e)=> {View.TenantsGridOnSelectionChanged(e);}").Value)
    .Selection(s => s.Mode(SelectionMode.Single))
    .FocusedRowEnabled(false)
    .ShowBorders(false)
    .FilterRow(f => f.Visible(false))
    .ColumnAutoWidth(false)
    .AllowColumnResizing(true)
    .ColumnResizingMode(ColumnResizingMode.NextColumn)
    .ColumnHidingEnabled(false)
    .Columns(columns =>
    {
        columns.AddFor(m => m.Id).Visible(false).AllowEditing(false);
        columns.AddFor(m => m.CompanyId).Visible(true).AllowEditing(false).Caption("Company ID").Width(150);
        columns.AddFor(m => m.LicenseKey).Visible(true).AllowEditing(false).Width(150);
        columns.AddFor(m => m.EmailDomain).AllowEditing(false);
        columns.AddFor(m => m.Status).Width(150).AllowEditing(true).FormItem(f => f.IsRequired(true));
    })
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
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<RegistrationViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
