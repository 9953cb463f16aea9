/*
 * Renders the invite-users view, whose string model pre-fills an email text area. When model state
 * holds errors, a validation summary is shown above the inputs. A dropdown box loads roles from
 * the Management controller, and the Invite users button passes the work to View.InviteUsersSubmit
 * instead of posting a form.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials
{
    using global::System;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::DevExtreme.AspNet.Mvc;
    using global::DevExtreme.AspNet.Mvc.Builders;

    public class Views_Management_Partials__InviteUsers : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<string>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n<div class=\"row\">\r\n");
            // The red validation block is written only when ModelState is invalid, so a valid or
            // first render shows no empty error box.
            if (!ViewContext.ModelState.IsValid)
            {
                WriteLiteral("    <div class=\"col-12 py-3\">\r\n        <div id=\"validation\" style=\"background-color: #f88e86; white-space: normal; word-wrap: break-word; color: #fff; padding: 10px; line-height: 22px;\">\r\n            ");
                Write(Html.ValidationSummary());
                WriteLiteral("\r\n        </div>\r\n    </div>\r\n");
            }
            WriteLiteral("    <div class=\"col-12\">\r\n        ");
            // Model is placed into the text area unchanged. Splitting it on ';', as the
            // placeholder suggests, is not done here.
            Write(Html.DevExtreme().TextArea()
                .ID("emailsDx")
                .Height("80px")
                .Placeholder("Provide multiple users emails separated by ';'")
                .Value(Model)
            );
            WriteLiteral("\r\n    </div>\r\n\t<div class=\"col-12 py-3\">\r\n\t\t");
            // Raw load mode fetches the whole role list in one POST with the token added, and
            // filtering happens on the client. The dropdown's content comes from the named
            // template listTemplateDx4, and both value and display text use each role's Value
            // field.
            Write(Html.DevExtreme().DropDownBox()
                .ID("usersInviteRolesDx")
                .Placeholder("Select roles")
                .DataSource(ds => ds.Mvc()
                    .Controller("Management")
                    .Key("Id")
                    .LoadAction("GetRoles")
                    .LoadMode(DataSourceLoadMode.Raw)
                    .LoadMethod("POST")
                    .OnBeforeSend("function(s,e) {AddToken(s,e);}")
                )
                .ContentTemplate(new TemplateName("listTemplateDx4"))
                .ValueExpr("Value")
                .DisplayExpr("Value")
            );
            WriteLiteral("\r\n\t</div>\r\n    <div class=\"offset-6 col-6 py-3\">\r\n        ");
            // UseSubmitBehavior(false) stops the button from submitting any enclosing form, so
            // sending the emails and roles is left to View.InviteUsersSubmit.
            Write(Html.DevExtreme().Button()
                .ID("inviteSubmitBtnDx")
                .Height("36px")
                .Text("Invite users")
                .Width("100%")
                .Type(ButtonType.Default)
                .UseSubmitBehavior(false)
                .OnClick("function(e) {View.InviteUsersSubmit(e);}")
            );
            WriteLiteral("\r\n    </div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These helpers are injected by the view engine, and only Html is used above. It is typed
        /// to string to match the page model.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<string> Html { get; private set; }
    }
}
#pragma warning restore 1591
