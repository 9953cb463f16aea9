/*
 * Renders a password-change form for the user named by Model.UserId, with boxes for the current
 * password, the new one and the new one repeated. The boxes sit in the passwordReset validation
 * group and are posted with an antiforgery token to the ProfilePasswordReset action of the
 * Management controller. The submit button is written only when the injected authentication
 * options report IsDefault, so otherwise the fields appear with no button to send them.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using DevExtreme.AspNet.Mvc;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d2ba2ce394e0a4634568c4abd3027d3c957e7b81", @"/Views/Management/Partials/_ProfilePassword.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__ProfilePassword : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorvaVel.Reports.Web.Models.ProfilePasswordViewModel>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // The form's closing tag is written when this using block ends, so everything written
            // inside it, including the token and the hidden UserId, is posted with it.
            using (Html.BeginForm("ProfilePasswordReset", "Management", FormMethod.Post))
            {
                using (Html.DevExtreme().ValidationGroup("passwordReset"))
                {
                    // The token has to be inside the form so that it is posted along with the
                    // fields and the action can check it.
                    Write(Html.AntiForgeryToken());
                    WriteLiteral("\t\t<div class=\"row\">\r\n\t\t\t");
                    // The hidden field tells the action whose password to change; it is posted as
                    // a plain field named UserId.
                    Write(Html.Hidden("UserId", Model.UserId));
                    WriteLiteral("\r\n\t\t\t<div class=\"col-12 py-3\">\r\n\t\t\t\t");
                    // The autocomplete value new-password asks the browser not to fill in a saved
                    // password, and ValidationMessageMode.Always keeps any validation message
                    // visible instead of only while the box has focus.
                    Write(Html.DevExtreme().TextBoxFor(m => m.CurrentPassword).Mode(TextBoxMode.Password).Placeholder("Enter current password").ShowClearButton(true).InputAttr("autocomplete", "new-password").ValidationMessageMode(ValidationMessageMode.Always));
                    WriteLiteral("\r\n\t\t\t</div>\r\n\t\t\t<div class=\"col-12 py-3\">\r\n\t\t\t\t");
                    Write(Html.DevExtreme().TextBoxFor(m => m.Password).Mode(TextBoxMode.Password).Placeholder("Enter new password").ShowClearButton(true).InputAttr("autocomplete", "new-password").ValidationMessageMode(ValidationMessageMode.Always));
                    WriteLiteral("\r\n\t\t\t</div>\r\n\t\t\t<div class=\"col-12 py-3\">\r\n\t\t\t\t");
                    // This box is bound to RePassword alone, so on re-render it never shows
                    // the value held in Model.Password.
                    Write(Html.DevExtreme().TextBoxFor(m => m.RePassword).Mode(TextBoxMode.Password).Placeholder("Re enter new password").ShowClearButton(true).InputAttr("autocomplete", "new-password").ValidationMessageMode(ValidationMessageMode.Always));
                    WriteLiteral("\r\n\t\t\t</div>\r\n");
                    if (authOptions.Value.IsDefault)
                    {
                        WriteLiteral("\t\t\t\t<div class=\"col-12 py-3\">\r\n\t\t\t\t\t");
                        // UseSubmitBehavior(true) makes this button submit the form. Its
                        // ValidationGroup must match the name given to the group above, so a click
                        // validates the three password boxes first and blocks the post if any
                        // check fails.
                        Write(Html.DevExtreme().Button().ID("resetBtnDx").Height("36px").Text("Reset Password").Width("100%").Type(ButtonType.Default).UseSubmitBehavior(true).ValidationGroup("passwordReset"));
                        WriteLiteral("\r\n\t\t\t\t</div>\r\n");
                    }
                    WriteLiteral("\t\t</div>\r\n");
                }
            }
        }
        #pragma warning restore 1998
        /// <summary>
        /// Read only for its IsDefault flag, which decides whether the submit button is written.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.Extensions.Options.IOptions<NorvaVel.Reports.Core.Models.Options.AuthenticationOptions> authOptions { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<NorvaVel.Reports.Web.Models.ProfilePasswordViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
