/*
 * Renders a panel for adding domain accounts. It holds a DevExtreme grid of accounts fetched by
 * POST from the Management controller's GetUsersFromDomain action, a drop-down box of roles
 * fetched from GetRoles, and an Apply button that calls the client-side View.AssignDomainUsers.
 * The page model is dynamic and never read, so all data arrives through the client's own requests,
 * and each of those requests is passed through AddToken first. The grid and the drop-down load
 * independently of each other.
 */
namespace SolriLor.Models.Management.Partials
{
    #line hidden
    using System;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using DevExtreme.AspNet.Mvc;
    using NorvaVel.Reports.Core.Models;
#nullable restore
#line 1 "D:\Projects\NorvaVel_Reports2\SolriLor\Views\_ViewImports.cshtml"
using SolriLor;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"2d51457f819a1fbcd8347ef6b16246e8b9238289", @"/Views/Management/Partials/_UsersWindows.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__UsersWindows : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<div class=\"row\">\r\n\t<div class=\"col-12\">\r\n\t\t");
#nullable restore
#line 4 "D:\Projects\NorvaVel_Reports2\SolriLor\Views\Management\Partials\_UsersWindows.cshtml"
// Grid rows are Item objects keyed by Value, with multiple selection and virtual scrolling.
// RemoteOperations(true) has the server do filtering, sorting and paging. No page size is set
// here, so the grid uses the DevExtreme default.
Write(Html.DevExtreme().DataGrid<Item>().ID("domainUsersGridDx").ElementAttr(new { @class = "dx-card wide-card" }).DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetUsersFromDomain").LoadMethod("POST").Key("Value").OnBeforeSend("function(s,e) {AddToken(s,e);}")).ShowBorders(false).FilterRow(f => f.Visible(true)).FocusedRowEnabled(false).Selection(s => s.Mode(SelectionMode.Multiple)).Width("100%").ColumnAutoWidth(true).ColumnHidingEnabled(false).Columns(columns =>
		{
			// The captions relabel Item's generic fields: Value is shown as Account, Name as Full
			// Name, and Description as Email.
			columns.AddFor(m => m.Value).Caption("Account");
			columns.AddFor(m => m.Name).Caption("Full Name");
			columns.AddFor(m => m.Description).Caption("Email");
		}).FilterPanel(f => f.Visible(false)).HeaderFilter(f => f.Visible(true)).Height("340px").RemoteOperations(true).Scrolling(s => s.Mode(GridScrollingMode.Virtual).RowRenderingMode(GridRowRenderingMode.Virtual)));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-12 py-3\">\r\n\t\t");
#nullable restore
#line 27 "D:\Projects\NorvaVel_Reports2\SolriLor\Views\Management\Partials\_UsersWindows.cshtml"
// LoadMode Raw makes the drop-down fetch the whole role list in a single POST and then work on it
// in the browser. The data source key is Id, but both the selected value and the shown text come
// from the Value field. The box's content is drawn by the template named listTemplateDx5.
Write(Html.DevExtreme().DropDownBox().ID("usersADRolesDx").Placeholder("Select roles").DataSource(ds =>
		  ds.Mvc().Controller("Management").LoadAction("GetRoles").Key("Id").LoadMode(DataSourceLoadMode.Raw).LoadMethod("POST").OnBeforeSend("function(s,e) {AddToken(s,e);}"))
			.ContentTemplate(new TemplateName("listTemplateDx5")).ValueExpr("Value")
			.DisplayExpr("Value"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"mt-auto offset-6 col-6 py-3 \">\r\n\t\t");
#nullable restore
#line 33 "D:\Projects\NorvaVel_Reports2\SolriLor\Views\Management\Partials\_UsersWindows.cshtml"
// The Apply button does not submit a form; a click only calls View.AssignDomainUsers.
Write(Html.DevExtreme().Button().ID("addAccountBtnDx").Height("36px").Text("Apply").Width("100%").Type(ButtonType.Default).UseSubmitBehavior(false).OnClick("function(e) {View.AssignDomainUsers();}"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The Razor runtime sets the properties marked RazorInject. Html is typed to dynamic to
        /// match the page model.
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
