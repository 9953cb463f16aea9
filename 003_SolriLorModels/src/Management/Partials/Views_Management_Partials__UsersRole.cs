/*
 * Renders the user list for one role, taking the role id and name from the model's two-string
 * tuple. The id and name go into hidden inputs, then a DevExtreme grid lists users it fetches by
 * POST from the Management controller's GetUsersInRole action, and an Apply button runs the
 * client-side View.AssignUsersToRole. The grid does not get the role id from the server. It reads
 * the id from the RoleId hidden input each time it loads, so that input must be in the page and
 * carry the right value before the grid requests data.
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
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"b0dcd25243829dc5e6a57051bd2e7764da3ef2ca", @"/Views/Management/Partials/_UsersRole.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__UsersRole : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<ValueTuple<string, string>>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Nothing here awaits, so the 1998 warning for an async method without await is switched
        /// off around it. The markup is written strictly top to bottom.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 9 "D:\Projects\NorvaVel_Reports2\SolriLor\Views\Management\Partials\_UsersRole.cshtml"
// Html.Hidden gives this input the id "RoleId". The grid's load parameter selects '#RoleId', so
// renaming this field breaks the grid's request.
Write(Html.Hidden("RoleId", Model.Item1));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 10 "D:\Projects\NorvaVel_Reports2\SolriLor\Views\Management\Partials\_UsersRole.cshtml"
Write(Html.Hidden("RoleName", Model.Item2));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n\r\n<div class=\"row\">\r\n\t<div class=\"col-12\">\r\n\t\t");
#nullable restore
#line 15 "D:\Projects\NorvaVel_Reports2\SolriLor\Views\Management\Partials\_UsersRole.cshtml"
// The grid posts its load requests to GetUsersInRole and calls AddToken before each one. It sends
// roleId by calling the JS function, which reads the current value of the hidden input.
// RemoteOperations(true) leaves filtering, sorting and paging to the server. Rows are keyed by
// CurrentId, come 1000 to a page with virtual scrolling, and allow multiple selection.
Write(Html.DevExtreme().DataGrid<UserViewModel>().ID("roleUsersGridDx").ElementAttr(new { @class = "dx-card wide-card" }).DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetUsersInRole").LoadMethod("POST").Key("CurrentId").OnBeforeSend("function(s,e) {AddToken(s,e);}").OnLoaded("function(s,e) {View.RoleUsersGridLoaded(s,e);}").LoadParams(new { roleId = new JS("function() {return  $('#RoleId').val();}") })).ShowBorders(false).FilterRow(f => f.Visible(true)).FocusedRowEnabled(false).Selection(s => s.Mode(SelectionMode.Multiple)).Width("100%").ColumnAutoWidth(true).ColumnHidingEnabled(false).Columns(columns =>
		{
			// CurrentId and IsInRole stay in the column set but are hidden from the user.
			columns.AddFor(m => m.CurrentId).Visible(false);
			columns.AddFor(m => m.IsInRole).Visible(false);
			columns.AddFor(m => m.Name).Caption("User Login");
			columns.AddFor(m => m.Email);
			columns.AddFor(m => m.RolesStr).Caption("User role");
		}).FilterPanel(f => f.Visible(false)).HeaderFilter(f => f.Visible(true)).Height("400px").RemoteOperations(true).Paging(p => p.PageSize(1000)).Scrolling(s => s.Mode(GridScrollingMode.Virtual).RowRenderingMode(GridRowRenderingMode.Virtual)));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\r\n\t<div class=\"mt-auto offset-6 col-6 py-3 \">\r\n\t\t");
#nullable restore
#line 37 "D:\Projects\NorvaVel_Reports2\SolriLor\Views\Management\Partials\_UsersRole.cshtml"
// UseSubmitBehavior(false) stops the button from submitting a form; the click only calls
// View.AssignUsersToRole.
Write(Html.DevExtreme().Button().ID("changeAssigmentBtnDx").Height("36px").Text("Apply").Width("100%").Type(ButtonType.Default).UseSubmitBehavior(false).OnClick("function(e) {View.AssignUsersToRole();}"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The Razor runtime sets the properties marked RazorInject. Html is typed to the tuple
        /// model.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ValueTuple<string, string>> Html { get; private set; }
    }
}
#pragma warning restore 1591
