/*
 * Renders the report-assignment form as an HTML fragment for a ReportItem model. The fragment is
 * one row holding an optional validation summary, a searchable report-name select box, drop-down
 * boxes for connections, roles and types, an expiration-days number box and an "Add Assignment"
 * button. Each list widget loads its items by POST from an action on the Management controller and
 * runs the client function AddToken before each request. The report-name box and the three
 * drop-down boxes are each shown invalid when model state holds an entry keyed by that widget's
 * element ID. Server-side validation therefore has to key its errors by those same IDs.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials {
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using System.Security.Principal;
    using DevExtreme.AspNet.Mvc;
    using NorvaVel.Reports;
    using NorvaVel.Reports.Core.Models;
    using DevExtreme.AspNet.Data;
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    
    #line 1 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
    using NorvaVel.Reports.Core.Models;
    
    #line default
    #line hidden
    using NorvaVel.Reports.Database;

    /// <summary>
    /// Records SHA1 checksums of the view source and of the imports file it depends on.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"97fcec92a5dbaccbc4329ec07264f28f33bf6cd9", @"/Views/Management/Partials/_ReportAssignment.cshtml")]
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__ReportAssignment : Microsoft.AspNetCore.Mvc.Razor.RazorPage<ReportItem>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the markup strictly from top to bottom. Nothing is awaited, which is why warning
        /// 1998 is disabled around this method.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 3 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
  
    // Model validity is read once here and decides only whether the summary block below is
    // written.
    var isValid = ViewContext.ModelState.IsValid;

#line default
#line hidden
#nullable disable
            WriteLiteral("<div class=\"row\">\r\n");
#nullable restore
#line 6 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
     // The red summary block appears only when model state has errors, for example when a failed
     // post is rendered back into this form.
     if (!isValid)
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-12 py-3\">\r\n\t\t\t<div id=\"validation\" style=\"background-color: #f88e86; white-space: normal; word-wrap: break-word; color: #fff; padding: 10px; line-height: 22px;\">\r\n\t\t\t\t");
#nullable restore
#line 9 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
           // Lists the model-state errors collected for this request inside the styled box.
           Write(Html.ValidationSummary());

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n\t\t</div>\r\n");
#nullable restore
#line 12 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<div class=\"col-12\">\r\n\t\t");
#nullable restore
#line 14 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
   // The key is Id, but ValueExpr is Name, so the selected value is the report-name string and
   // matches Model.Name. With raw load mode the list is fetched whole and filtered in the browser.
   // Typing "ab" does not filter, but "abc" keeps every name that contains "abc". Before the third
   // character is typed, the full list shows.
   Write(Html.DevExtreme().SelectBox().ID("assignmentReportNameDx").ValidationMessageMode(ValidationMessageMode.Always)
	.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetReportNames").Key("Id")
		.LoadMode(DataSourceLoadMode.Raw).LoadMethod("POST")
		.OnBeforeSend("function(s,e) {AddToken(s,e);}"))
	.ShowClearButton(true).SearchEnabled(true).SearchMode(DropDownSearchMode.Contains).MinSearchLength(3).ShowDataBeforeSearch(true)
	.Value(Model.Name).ValueExpr("Name").DisplayExpr("Name").Placeholder("Select Report...")
	.IsValid(!ViewContext.ModelState.Keys.Contains("assignmentReportNameDx")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-6 py-3\">\r\n\t\t");
#nullable restore
#line 21 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
   // Values are connection Ids shown by Name and seeded from Model.Connections. The drop-down
   // content is drawn by the template named listTemplateDx0.
   Write(Html.DevExtreme().DropDownBox().ID("assignmentConDx")
	.Placeholder("Select connection").ValidationMessageMode(ValidationMessageMode.Always)
	.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetConnectionsNames").Key("Id")
		.LoadMode(DataSourceLoadMode.Raw).LoadMethod("POST")
		.OnBeforeSend("function(s,e) {AddToken(s,e);}"))
	.ContentTemplate(new TemplateName("listTemplateDx0")).ShowClearButton(true).ValueExpr("Id").DisplayExpr("Name").Placeholder("Select Connection...")
	.Value(Model.Connections).IsValid(!ViewContext.ModelState.Keys.Contains("assignmentConDx")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-6 py-3\">\r\n\t\t");
#nullable restore
#line 30 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
   // Roles are stored by Id but shown by their Value field. The initial selection comes from
   // Model.Roles, and the drop-down uses template listTemplateDx1.
   Write(Html.DevExtreme().DropDownBox().ID("assignmentRolesDx").ValidationMessageMode(ValidationMessageMode.Always)
	.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetRoles").Key("Id")
		.LoadMode(DataSourceLoadMode.Raw).LoadMethod("POST")
		.OnBeforeSend("function(s,e) {AddToken(s,e);}"))
	.ContentTemplate(new TemplateName("listTemplateDx1")).ShowClearButton(true).ValueExpr("Id").DisplayExpr("Value").Placeholder("Select Role...")
	.Value(Model.Roles).IsValid(!ViewContext.ModelState.Keys.Contains("assignmentRolesDx")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-6 py-3\">\r\n\t\t");
#nullable restore
#line 38 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
   // Unlike connections and roles, types use Value both as the stored value and as the display
   // text. The selections are therefore the shown strings, seeded from Model.Types.
   Write(Html.DevExtreme().DropDownBox().ID("assignmentTypeDx").ValidationMessageMode(ValidationMessageMode.Always)
	.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetReportTypes").Key("Id")
		.LoadMode(DataSourceLoadMode.Raw).LoadMethod("POST")
		.OnBeforeSend("function(s,e) {AddToken(s,e);}"))
	.ContentTemplate(new TemplateName("listTemplateDx2")).ShowClearButton(true).ValueExpr("Value").DisplayExpr("Value").Placeholder("Select Type...")
	.Value(Model.Types).IsValid(!ViewContext.ModelState.Keys.Contains("assignmentTypeDx")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-6 py-3\">\r\n\t\t");
#nullable restore
#line 46 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
   // This box always starts empty, is not bound to the model and is never marked invalid from
   // model state. The lowest value it accepts is 1.
   Write(Html.DevExtreme().NumberBox().ID("expirationDaysDx").Value(null).Placeholder("Number of expiration days").ShowSpinButtons(true).ShowClearButton(true).Min(1));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"offset-6 col-6 py-3\">\r\n\t\t");
#nullable restore
#line 49 "Project/Web/Models/Management/Partials/_ReportAssignment.cshtml"
   // UseSubmitBehavior(false) stops the button from submitting a form. A click runs
   // View.ReportAssignmentSubmit instead, so that handler has to gather and send the widget values
   // itself.
   Write(Html.DevExtreme().Button().ID("assignmentSubmitBtnDx").Height("36px").Text("Add Assignment").Width("100%")
			.Type(ButtonType.Default).UseSubmitBehavior(false)
			.OnClick("function(e) {View.ReportAssignmentSubmit(e);}"));

#line default
#line hidden
#nullable disable
            // Closes the last column and the outer row opened at the start.
            WriteLiteral("\r\n\t</div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These properties are filled by injection before rendering. Html is typed to ReportItem
        /// and backs the ValidationSummary call and the widget builders.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ReportItem> Html { get; private set; }
    }
}
#pragma warning restore 1591
