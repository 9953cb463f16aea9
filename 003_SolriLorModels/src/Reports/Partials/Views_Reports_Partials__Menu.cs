/*
 * Renders the Reports sub-menu: a "Reports" title followed by two full-width DevExtreme buttons,
 * "Available" and "Completed", each inside its own nav-link div. ExecuteAsync writes literal HTML
 * and button markup alternately and in document order, so each button lands inside the div opened
 * just before it. Each click handler is JavaScript text captured through a Razor template block,
 * and it navigates the browser by setting document.location.href to /Reports/Index or
 * /Reports/Completed.
 */
namespace SolriLor.Models.Reports.Partials
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Views/Reports/Partials/_Menu.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Views/Reports/Partials/_Menu.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Views/Reports/Partials/_Menu.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Views/Reports/Partials/_Menu.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Views/Reports/Partials/_Menu.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/Views/Reports/Partials/_Menu.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/Views/Reports/Partials/_Menu.cshtml"

#line default
#line hidden
#nullable disable
    /// <summary>
    /// These attributes pair the class with SHA1 checksums of the _Menu.cshtml view and of
    /// _ViewImports.cshtml.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"e4d9744ca0f2e9729b9b9b845bb3a10cdf3a985b", @"/Views/Reports/Partials/_Menu.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Reports_Partials__Menu : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// RazorInject properties are filled from dependency injection before ExecuteAsync runs,
        /// and Html is the entry point for the DevExtreme builders below.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
        /// <summary>
        /// Output order matters: the literal before each Write opens the wrapping div, and the
        /// literal after it closes that div.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n<div class=\"title\"> Reports</div>\r\n\r\n<div id=\"subMenu\">\r\n\t<div class=\"nav-link\">\r\n\t\t");
            // UseSubmitBehavior(false) keeps the button from submitting any enclosing form, so a
            // click only runs the OnClick script; the ID homeDx is the DOM id and must stay unique
            // on the page.
            Write(Html.DevExtreme().Button()
									.ID("homeDx")
									.Height("36px")
									.Text("Available")
									.StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Contained)
									.Icon("group")
									.Width("100%")
									.Type(DevExtreme.AspNet.Mvc.ButtonType.Default)
									.UseSubmitBehavior(false)
									.OnClick(new DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async (__razor_template_writer) => {
										// PushWriter sends the following WriteLiteral into the
										// template's writer, so the function text becomes the
										// handler body instead of page output; PopWriter must
										// follow, or the rest of the view would be captured into
										// the template.
										PushWriter(__razor_template_writer);
										WriteLiteral("\r\n                function(e){\r\n                    document.location.href = \"/Reports/Index\";\r\n                }\r\n            ");
										PopWriter();
									}))));
            WriteLiteral("\r\n\t</div>\r\n\r\n\t<div class=\"nav-link\">\r\n\t\t");
            // Same pattern as the first button, with its own id reportDx and a handler that goes
            // to /Reports/Completed.
            Write(Html.DevExtreme().Button()
									.ID("reportDx")
									.Height("36px")
									.Text("Completed")
									.Icon("download")
									.Width("100%")
									.StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Contained)
									.Type(DevExtreme.AspNet.Mvc.ButtonType.Default)
									.UseSubmitBehavior(false)
									.OnClick(new DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async (__razor_template_writer) => {
										PushWriter(__razor_template_writer);
										WriteLiteral("\r\n                function(e){\r\n                    document.location.href = \"/Reports/Completed\";\r\n                }\r\n            ");
										PopWriter();
									}))));
            // Closes the last nav-link div and the subMenu div opened in the first literal.
            WriteLiteral("\r\n\t</div>\r\n</div>");
        }
    }
}
#pragma warning restore 1591
