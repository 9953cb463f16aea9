/*
 * Writes a fixed heading and an empty submenu container for the logs area, and nothing in the
 * output depends on the model or the request. Its single ExecuteAsync call emits one literal block
 * of markup, so the result is identical on every render. Its injected members match those of the
 * logs grid partial and are set before rendering starts.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Logs.Partials
{
    #line 1 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 2 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 3 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 4 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 5 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 6 "/Views/Logs/Partials/_Menu.cshtml"
    using System.Net.NetworkInformation;

    #line default
    #line hidden
    #line 7 "/Views/Logs/Partials/_Menu.cshtml"
    using System.Security.Claims;

    #line default
    #line hidden
    #line 8 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 9 "/Views/Logs/Partials/_Menu.cshtml"
    using System.Threading.Tasks;

    #line default
    #line hidden
    #line 10 "/Views/Logs/Partials/_Menu.cshtml"
    using DevExpress.AspNetCore;

    #line default
    #line hidden
    #line 11 "/Views/Logs/Partials/_Menu.cshtml"
    using DevExpress.AspNetCore.Reporting.QueryBuilder;

    #line default
    #line hidden
    #line 12 "/Views/Logs/Partials/_Menu.cshtml"
    using DevExpress.AspNetCore.Reporting.ReportDesigner;

    #line default
    #line hidden
    #line 13 "/Views/Logs/Partials/_Menu.cshtml"
    using DevExpress.AspNetCore.Reporting.WebDocumentViewer;

    #line default
    #line hidden
    #line 14 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 15 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 16 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 17 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 18 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 19 "/Views/Logs/Partials/_Menu.cshtml"
    using DevExpress.XtraReports.UI;

    #line default
    #line hidden
    #line 20 "/Views/Logs/Partials/_Menu.cshtml"
    using DevExtreme.AspNet.Data;

    #line default
    #line hidden
    #line 21 "/Views/Logs/Partials/_Menu.cshtml"
    using DevExtreme.AspNet.Mvc;

    #line default
    #line hidden
    #line 22 "/Views/Logs/Partials/_Menu.cshtml"
    using Microsoft.AspNetCore.Mvc.Rendering;

    #line default
    #line hidden
    #line 24 "/Views/Logs/Partials/_Menu.cshtml"
    using Microsoft.AspNetCore.Http;

    #line default
    #line hidden
    #line 25 "/Views/Logs/Partials/_Menu.cshtml"
    using Microsoft.AspNetCore.Http.Extensions;

    #line default
    #line hidden
    #line 26 "/Views/Logs/Partials/_Menu.cshtml"
    using Microsoft.AspNetCore.Http.Features;

    #line default
    #line hidden
    #line 27 "/Views/Logs/Partials/_Menu.cshtml"

    #line default
    #line hidden
    #line 28 "/Views/Logs/Partials/_Menu.cshtml"
    using Microsoft.AspNetCore.Http.Metadata;

    #line default
    #line hidden
    #line 29 "/Views/Logs/Partials/_Menu.cshtml"
    using Microsoft.Extensions.Primitives;

    #line default
    #line hidden
    #line 30 "/Views/Logs/Partials/_Menu.cshtml"
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    #line default
    #line hidden
#nullable restore
    #line 1 "/Views/Logs/Partials/_Menu.cshtml"
    using NorvaVel.Reports.Database.Entities;

#line default
#line hidden
#nullable disable
#nullable restore
    #line 2 "/Views/Logs/Partials/_Menu.cshtml"
    using DevExtreme.AspNet.Mvc.Builders;

#line default
#line hidden
#nullable disable
    using Microsoft.AspNetCore.Mvc.Razor;
#line hidden
#pragma warning restore 1591

    /// <summary>
    /// The two hashes identify this page's markup and the shared view imports it was built from.
    /// The imports hash equals the one recorded by the logs grid partial, so both pages were built
    /// from the same imports source.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"2377cf58c87f6f47847b315c8d937e859a08d905", @"/Views/Logs/Partials/_Menu.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Logs_Partials__Menu : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Rendering is a single synchronous write, since nothing in the body awaits. The dynamic
        /// model is never consulted, so any model, or none, may be passed.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The markup is a div with class title holding the text Logs, followed by a div with
            // id subMenu that is written with no children. The id is fixed, so placing this
            // partial twice on one page yields two elements with the same id.
            WriteLiteral("\r\n<div class=\"title\"> Logs</div>\r\n\r\n<div id=\"subMenu\">\r\n\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// httpContext is set by injection before ExecuteAsync runs and gives access to the current
        /// request, though this page's markup does not depend on it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// Url, Component and Json are set by injection like the other members. They offer URL
        /// generation, view component invocation and JSON serialization to the page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Html is typed on dynamic to match the model type the page declares.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
