/*
 * Renders the Management side menu: a title and a subMenu container that gets seven full-width
 * navigation buttons only when IdentityExtensions.IsAdmin returns true for the injected accessor.
 * Each button comes from the DevExtreme builder reached through the injected Html property. Its
 * click handler is a JavaScript function whose text is captured into a RazorBlock and sets
 * document.location.href to a fixed path. Users who are not admins get the title and an empty
 * container. The injected properties must be set before ExecuteAsync runs, since the admin check
 * reads httpContext and every button reads Html.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc.Razor;
    using DevExtreme.AspNet.Mvc;
    using NorvaVel.Reports.Web.Extensions;
    /// <summary>
    /// Ties this page class by SHA1 checksum to the view source at the given path; the second
    /// attribute does the same for the shared view imports.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"468d8e2851bc76b5d5fc67512c6710171f628b68", @"/Views/Management/Partials/_Menu.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__Menu : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Nothing here is awaited, which is why warning 1998 is switched off around the method.
        /// Output is written in document order, so the subMenu div opened first is closed at the
        /// end whether or not the admin branch runs.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n<div class=\"title\">Management</div>\r\n\r\n<div id=\"subMenu\">\r\n");
            // When IsAdmin returns false nothing inside this block is written, and the subMenu div
            // stays empty.
            if (IdentityExtensions.IsAdmin(httpContext))
            {
                WriteLiteral("\t\t<div class=\"nav-link\">\r\n\t\t\t");
                // UseSubmitBehavior(false) keeps the button from submitting any enclosing form, so
                // navigation comes only from the OnClick script, and Width 100% makes it fill its
                // nav-link div. The ID must stay distinct from those of the other buttons, since
                // each one names its own widget element on the page.
                Write(Html.DevExtreme().Button().ID("homeDx").Height("36px").Text("Users").StylingMode(ButtonStylingMode.Contained).Icon("group").Width("100%").Type(ButtonType.Default).UseSubmitBehavior(false).OnClick(new RazorBlock(item => new HelperResult(async writer =>
                {
                    // PushWriter sends output into the writer the HelperResult hands in, so the
                    // script text below becomes the OnClick handler instead of page markup.
                    // PopWriter must follow to restore the page writer, or the rest of the menu
                    // would land in the handler.
                    PushWriter(writer);
                    // The handler ignores its event argument e and only changes
                    // document.location.href, so a click loads this path; the other buttons follow
                    // the same pattern with their own paths.
                    WriteLiteral("\r\n                    function(e){\r\n                        document.location.href = \"/Management/Index\";\r\n                    }\r\n                    ");
                    PopWriter();
                }))));
                WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"nav-link\">\r\n\t\t\t");
                Write(Html.DevExtreme().Button().ID("dfDx").Height("36px").Text("Defined Fields").StylingMode(ButtonStylingMode.Contained).Icon("fieldchooser").Width("100%").Type(ButtonType.Default).UseSubmitBehavior(false).OnClick(new RazorBlock(item => new HelperResult(async writer =>
                {
                    PushWriter(writer);
                    WriteLiteral("\r\n                    function(e){\r\n                        document.location.href = \"/Management/DefinedFields\";\r\n                    }\r\n                    ");
                    PopWriter();
                }))));
                WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"nav-link\">\r\n\t\t\t");
                // This and the buttons after it lead outside the Management area except Database:
                // connections go to the ConnectionProfiles controller, and email, registration,
                // configuration and branding go to Settings.
                Write(Html.DevExtreme().Button().ID("connProfileDx").Height("36px").Text("Connections").Icon("link").Width("100%").StylingMode(ButtonStylingMode.Contained).Type(ButtonType.Default).UseSubmitBehavior(false).OnClick(new RazorBlock(item => new HelperResult(async writer =>
                {
                    PushWriter(writer);
                    WriteLiteral("\r\n            function(e){\r\n                document.location.href = \"/ConnectionProfiles/Index\";\r\n                }\r\n            ");
                    PopWriter();
                }))));
                WriteLiteral("\r\n\t\t</div>\r\n");
                WriteLiteral("\t\t<div class=\"nav-link\">\r\n\t\t\t");
                Write(Html.DevExtreme().Button().ID("emailProfileDx").Height("36px").Text("Email").Icon("email").Width("100%").StylingMode(ButtonStylingMode.Contained).Type(ButtonType.Default).UseSubmitBehavior(false).OnClick(new RazorBlock(item => new HelperResult(async writer =>
                {
                    PushWriter(writer);
                    WriteLiteral("\r\n            function(e){\r\n                document.location.href = \"/Settings/EmailProfile\";\r\n                }\r\n            ");
                    PopWriter();
                }))));
                WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"nav-link\">\r\n\t\t\t");
                // This is the only ID that starts with a capital letter, and IDs are
                // case-sensitive, so any script or style that targets it must use MaintenanceDx
                // exactly.
                Write(Html.DevExtreme().Button().ID("MaintenanceDx").Height("36px").Text("Database").Icon("tableproperties").Width("100%").StylingMode(ButtonStylingMode.Contained).Type(ButtonType.Default).UseSubmitBehavior(false).OnClick(new RazorBlock(item => new HelperResult(async writer =>
                {
                    PushWriter(writer);
                    WriteLiteral("\r\n                function(e){\r\n                    document.location.href = \"/Management/Maintenance\";\r\n                    }\r\n                ");
                    PopWriter();
                }))));
                WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"nav-link\">\r\n\t\t\t");
                Write(Html.DevExtreme().Button().ID("registrationDx").Height("36px").Text("Registration").Icon("globe").Width("100%").StylingMode(ButtonStylingMode.Contained).Type(ButtonType.Default).UseSubmitBehavior(false).OnClick(new RazorBlock(item => new HelperResult(async writer =>
                {
                    PushWriter(writer);
                    WriteLiteral("\r\n            function(e){\r\n                document.location.href = \"/Settings/Registration\";\r\n                }\r\n            ");
                    PopWriter();
                }))));
                WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"nav-link\">\r\n\t\t\t");
                Write(Html.DevExtreme().Button().ID("configurationDx").Height("36px").Text("Configuration").Icon("palette").Width("100%").StylingMode(ButtonStylingMode.Contained).Type(ButtonType.Default).UseSubmitBehavior(false).OnClick(new RazorBlock(item => new HelperResult(async writer =>
                {
                    PushWriter(writer);
                    WriteLiteral("\r\n            function(e){\r\n                document.location.href = \"/Settings/Configuration\";\r\n                }\r\n            ");
                    PopWriter();
                }))));
                WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"nav-link\">\r\n\t\t\t");
                Write(Html.DevExtreme().Button().ID("brandingDx").Height("36px").Text("Branding").Icon("card").Width("100%").StylingMode(ButtonStylingMode.Contained).Type(ButtonType.Default).UseSubmitBehavior(false).OnClick(new RazorBlock(item => new HelperResult(async writer =>
                {
                    PushWriter(writer);
                    WriteLiteral("\r\n            function(e){\r\n                document.location.href = \"/Settings/Branding\";\r\n                }\r\n            ");
                    PopWriter();
                }))));
                WriteLiteral("\r\n\t\t</div>\r\n");
            }
            WriteLiteral("</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Each property marked with RazorInject is filled in before ExecuteAsync runs; httpContext
        /// is read by the admin check, and Html supplies the DevExtreme builder for every button.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
