/*
 * Renders the HTML fragment of a form for editing an existing user, writing markup into the page
 * output in order from top to bottom. It emits a hidden user id, an error panel only when model
 * state is invalid, a read-only name box, and an email box that locks when the injected
 * authentication options report LDAP. It adds two drop-downs that fetch their items by POST from
 * Management controller actions, and a Change button that hands control to client script instead
 * of submitting. The injected helpers and options below must be set before ExecuteAsync runs,
 * because every widget is built through them.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials
{
    #line hidden
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 2 "/Views/Management/Partials/_UserUpdate.cshtml"
using DevExtreme.AspNet.Mvc;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "/Views/Management/Partials/_UserUpdate.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "/Views/Management/Partials/_UserUpdate.cshtml"
using NorvaVel.Reports.Core.Models.Options;

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "/Views/Management/Partials/_UserUpdate.cshtml"

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"775f25d212f30ae7f72bd6e6728ac447ee80481b", @"/Views/Management/Partials/_UserUpdate.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__UserUpdate : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorvaVel.Reports.Web.Models.UserUpdateViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Each WriteLiteral opens or closes the divs around the widget written next, so reordering
        /// the calls breaks the row and column nesting.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 4 "/Views/Management/Partials/_UserUpdate.cshtml"
// The form posts the user id through this hidden input named UserId. Model must not be null at
// this point, or reading Model.UserId throws.
Write(Html.Hidden("UserId", Model.UserId));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<div class=\"row\">\r\n");
#nullable restore
#line 6 "/Views/Management/Partials/_UserUpdate.cshtml"
     // With valid or empty ModelState, as on a first render, this panel is skipped and the row
     // begins directly with the name column.
     if (!ViewContext.ModelState.IsValid)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-12 py-3\">\r\n\t\t\t<div id=\"validation\" style=\"background-color: #f88e86; white-space: normal; word-wrap: break-word; color: #fff; padding: 10px; line-height: 22px;\">\r\n\t\t\t\t");
#nullable restore
#line 9 "/Views/Management/Partials/_UserUpdate.cshtml"
                 // Lists every model-level and property error currently held in ModelState, inside
                 // the coloured panel.
                 Write(Html.ValidationSummary());

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n\t\t</div>\r\n");
#nullable restore
#line 12 "/Views/Management/Partials/_UserUpdate.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<div class=\"col-12\">\r\n\t\t");
#nullable restore
#line 13 "/Views/Management/Partials/_UserUpdate.cshtml"
    // Disabled(true) is unconditional, so the name is always shown and never editable here.
    Write(Html.DevExtreme().TextBoxFor(m => m.Name)
          .ID("Name")
          .Mode(TextBoxMode.Text)
          .Disabled(true)
          .Placeholder("Enter user name")
          .ShowClearButton(true)
          .InputAttr("autocomplete", "off")
          .ValidationMessageMode(ValidationMessageMode.Always));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-6 py-3\">\r\n\t\t");
#nullable restore
#line 22 "/Views/Management/Partials/_UserUpdate.cshtml"
    // Editing is locked when authOptions.Value.IsLDAP is true. The box is flagged invalid whenever
    // the key Email is present in ModelState.Keys; with an empty ModelState it starts valid.
    Write(Html.DevExtreme().TextBoxFor(m => m.Email)
          .Mode(TextBoxMode.Email)
          .ID("userChangeEmailDx")
          .Placeholder("Enter user email")
          .ShowClearButton(true)
          .InputAttr("autocomplete", "off")
          .Disabled(authOptions.Value.IsLDAP)
          .IsValid(!ViewContext.ModelState.Keys.Contains(nameof(Model.Email)))
          .ValidationMessageMode(ValidationMessageMode.Always));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-6 py-3\">\r\n\t\t");
#nullable restore
#line 33 "/Views/Management/Partials/_UserUpdate.cshtml"
    // Value and display both read the item's Value field. Placeholder is set a second time further
    // down the chain with different text.
    Write(Html.DevExtreme().DropDownBoxFor(m => m.Roles)
          .ID("userChangeRolesDx")
          .Placeholder("Select user roles")
          .ValidationMessageMode(ValidationMessageMode.Always)
          .DataSource(ds =>
          {
              // Items come from the GetRoles action of the Management controller, fetched by POST.
              // Raw load mode hands the whole result to the client for it to process. The client
              // function AddToken(s,e) runs before each request is sent.
              return ds.Mvc()
                  .Controller("Management")
                  .LoadAction("GetRoles")
                  .Key("Id")
                  .LoadMode(DataSourceLoadMode.Raw)
                  .LoadMethod("POST")
                  .OnBeforeSend(new JS("function(s,e) {AddToken(s,e);}").Value);
          })
          .ContentTemplate(new TemplateName("listTemplateDx3"))
          .ShowClearButton(true)
          .IsValid(!ViewContext.ModelState.Keys.Contains(nameof(Model.Roles)))
          .ValueExpr("Value")
          .DisplayExpr("Value")
          .Placeholder("Select Role...")
      );

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-12 py-3\">\r\n\t\t");
#nullable restore
#line 64 "/Views/Management/Partials/_UserUpdate.cshtml"
    // No IsValid call is made here, so errors recorded for this field show only in the summary
    // panel above.
    Write(Html.DevExtreme().DropDownBoxFor(m => m.SelectedDefineFieldsIds)
          .ID("userDefinedFieldsDx")
          .Placeholder("Select user defined fields")
          .ValidationMessageMode(ValidationMessageMode.Always)
          .DataSource(ds =>
          {
              // Sends the current Model.UserId as userId with the POST to GetDefinedFields. The
              // pre-selected Model.SelectedDefineFieldsIds are then matched against each item's Id
              // and shown by its Name.
              return ds.Mvc()
                  .Controller("Management")
                  .LoadAction("GetDefinedFields")
                  .Key("Id")
                  .LoadMode(DataSourceLoadMode.Raw)
                  .LoadParams(new { userId = Model.UserId })
                  .LoadMethod("POST")
                  .OnBeforeSend(new JS("function(s,e) {AddToken(s,e);}").Value);
          })
          .ContentTemplate(new TemplateName("userDefinedFieldsTemplateDx"))
          .ShowClearButton(true)
          .Value(Model.SelectedDefineFieldsIds)
          .ValueExpr("Id")
          .DisplayExpr("Name")
      );

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"offset-6 col-6 py-3\">\r\n\t\t");
#nullable restore
#line 95 "/Views/Management/Partials/_UserUpdate.cshtml"
    // UseSubmitBehavior(false) stops a click from submitting the form. Submission is left entirely
    // to the client function View.UserUpdateSubmit(e).
    Write(Html.DevExtreme().Button()
          .ID("userChangeBtnDx")
          .Height("36px")
          .Text("Change")
          .Width("100%")
          .Type(ButtonType.Default)
          .UseSubmitBehavior(false)
          .OnClick(new JS("function(e) {View.UserUpdateSubmit(e);}").Value));

#line default
#line hidden
#nullable disable
            // Closes the last column and the row div opened before the validation check.
            WriteLiteral("\r\n\t</div>\r\n</div>");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Read only for the email box, to decide whether it is disabled under LDAP.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.Extensions.Options.IOptions<AuthenticationOptions> authOptions { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Typed to UserUpdateViewModel, so the m =&gt; m.Name style expressions above bind widgets
        /// to that model's properties.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<NorvaVel.Reports.Web.Models.UserUpdateViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
