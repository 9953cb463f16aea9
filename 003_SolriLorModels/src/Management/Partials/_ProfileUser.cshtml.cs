/*
 * Renders a form for changing the profile of the user named by Model.UserId, showing the user name
 * in a disabled box and the email in an editable one. It posts to the ProfileUserUpdate action of
 * the Management controller with an antiforgery token and a hidden UserId. The email box is
 * validated under the userChange group, and the Update button that submits the form is written
 * only when the injected authentication options report IsDefault.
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
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"8908d849b2214a7324ea34145affea817d488faa", @"/Views/Management/Partials/_ProfileUser.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__ProfileUser : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorvaVel.Reports.Web.Models.UserUpdateViewModel>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            using (Html.BeginForm("ProfileUserUpdate", "Management", FormMethod.Post))
            {
                using (Html.DevExtreme().ValidationGroup("userChange"))
                {
                    Write(Html.AntiForgeryToken());
                    WriteLiteral("\t\t<div class=\"row \">\r\n\t\t\t");
                    Write(Html.Hidden("UserId", Model.UserId));
                    WriteLiteral("\r\n\t\t\t<div class=\"col-12 py-3\">\r\n\t\t\t\t");
                    // Disabled(true) shows the name without letting it be edited, so the email is
                    // the only visible value the user can change here.
                    Write(Html.DevExtreme().TextBoxFor(m => m.Name).Mode(TextBoxMode.Text).Placeholder("Enter user name").ShowClearButton(true).Disabled(true).ValidationMessageMode(ValidationMessageMode.Always));
                    WriteLiteral("\r\n\t\t\t</div>\r\n\t\t\t<div class=\"col-12 py-3\">\r\n\t\t\t\t");
                    // Email mode gives the box an email input type, and autocomplete off asks the
                    // browser not to offer stored values.
                    Write(Html.DevExtreme().TextBoxFor(m => m.Email).Mode(TextBoxMode.Email).Placeholder("Enter user email").ShowClearButton(true).InputAttr("autocomplete", "off").ValidationMessageMode(ValidationMessageMode.Always));
                    WriteLiteral("\r\n\t\t\t</div>\r\n");
                    // When IsDefault is false the fields still render, but the form has no button
                    // to submit them.
                    if (authOptions.Value.IsDefault)
                    {
                        WriteLiteral("\t\t\t\t<div class=\"col-12 py-3\">\r\n\t\t\t\t\t");
                        // The button's ValidationGroup has to equal the userChange name above;
                        // with UseSubmitBehavior(true), a click validates the email box and posts
                        // the form only if it passes.
                        Write(Html.DevExtreme().Button().ID("updateBtnDx").Height("36px").Text("Update").Width("100%").Type(ButtonType.Default).ValidationGroup("userChange").UseSubmitBehavior(true));
                        WriteLiteral("\r\n\t\t\t\t</div>\r\n");
                    }
                    WriteLiteral("\t\t</div>\r\n");
                }
            }
        }
        #pragma warning restore 1998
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
        public IHtmlHelper<NorvaVel.Reports.Web.Models.UserUpdateViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
