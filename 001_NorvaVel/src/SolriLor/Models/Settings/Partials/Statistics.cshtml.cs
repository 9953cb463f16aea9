/*
 * Renders the Statistics block of the settings form: a heading, an on/off switch for
 * EnableStatistics, and two bounded number editors for how long statistics are kept and how often
 * the queue dashboard samples. Each control starts at the value in the per-request
 * ReportsConfigurationOptions snapshot and is followed by its help text from the _SettingHelp
 * partial, looked up under section "ReportsConfiguration" with the control's own key. Output is
 * strictly sequential, with each literal closing the column the previous one opened.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Settings.Partials
{
    #line default
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Options;
    using DevExtreme.AspNet.Mvc;
    #line default
    #line hidden
    #nullable restore
    #line (1,9)-(10,7) "/Views/Settings/Partials/Statistics.cshtml"


#line default
#line hidden
#nullable disable
    #nullable restore
    /// <summary>
    /// The checksums pair the page with its view file and the shared imports file; the Identifier
    /// is the view path used to locate it.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8703f828dbc5550ae01d1170e3d85c39d231c90cc632d4b787be831a43f0a804", @"/Views/Settings/Partials/Statistics.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Settings/Partials/Statistics.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Settings_Partials_Statistics : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #nullable restore
#line default
#line hidden
#nullable disable

#pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The switch has no floating label of its own, so this literal writes a plain
            // dx-field-label div reading Enabled just before it.
            WriteLiteral("\r\n<div class=\"row\">\r\n\t<div class=\"col-12 py-1\">\r\n\t\t<div class=\"h2\">Statistics</div>\r\n\t\t<hr style=\"width:100%; color:#ccc\" />\r\n\t</div>\r\n\t<div class=\"col-12 py-1\">\r\n\t\t<div class=\"dx-field-label\">Enabled</div>\r\n\t\t");
            // A Switch holds only true or false, matching the boolean EnableStatistics, and it
            // posts under the same key as its ID.
            Write(
#nullable restore
#line 9 "/Views/Settings/Partials/Statistics.cshtml"
 Html.DevExtreme().Switch()
		.Name("EnableStatistics")
		.ID("EnableStatistics")
        .Value(options.Value.EnableStatistics)
		.ValidationMessageMode(DevExtreme.AspNet.Mvc.ValidationMessageMode.Auto)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n");
#nullable restore
#line 14 "/Views/Settings/Partials/Statistics.cshtml"
 await Html.RenderPartialAsync("~/Views/Settings/Partials/_SettingHelp.cshtml", NorvaVel.Reports.Web.Models.ConfigurationSettingHelp.Get("ReportsConfiguration","EnableStatistics"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\t</div>\r\n\t<div class=\"col-12 py-1\">\r\n\t\t");
            // Min and Max bound the editor to 1 to 30 days, and Step(1) moves it one day per spin
            // press; for example, 30 is the highest value it accepts and 1 the lowest.
            Write(
#nullable restore
#line 17 "/Views/Settings/Partials/Statistics.cshtml"
 Html.DevExtreme().NumberBox()
		.Name("StatisticsRetentionDays")
		.ID("StatisticsRetentionDays")
		.Value(options.Value.StatisticsRetentionDays)
		.Label("Retention (in days)")
		.LabelMode(DevExtreme.AspNet.Mvc.EditorLabelMode.Floating)
		.Step(1)
		.Min(1)
        .Max(30)
		.ShowSpinButtons(true)
		.ValidationMessageMode(DevExtreme.AspNet.Mvc.ValidationMessageMode.Auto)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n");
#nullable restore
#line 27 "/Views/Settings/Partials/Statistics.cshtml"
 await Html.RenderPartialAsync("~/Views/Settings/Partials/_SettingHelp.cshtml", NorvaVel.Reports.Web.Models.ConfigurationSettingHelp.Get("ReportsConfiguration","StatisticsRetentionDays"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\t</div>\r\n\t<div class=\"col-12 py-1\">\r\n\t\t");
            // Bounds run from 5 seconds up to 3600 seconds, which is one hour (3600 / 60 = 60
            // minutes), moving one second per spin press.
            Write(
#nullable restore
#line 30 "/Views/Settings/Partials/Statistics.cshtml"
 Html.DevExtreme().NumberBox()
		.Name("QueueDashboardPollingSeconds")
		.ID("QueueDashboardPollingSeconds")
		.Value(options.Value.QueueDashboardPollingSeconds)
		.Label("Sampling Interval (in seconds)")
		.LabelMode(DevExtreme.AspNet.Mvc.EditorLabelMode.Floating)
		.Step(1)
		.Min(5)
        .Max(3600)
		.ShowSpinButtons(true)
		.ValidationMessageMode(DevExtreme.AspNet.Mvc.ValidationMessageMode.Auto)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n");
#nullable restore
#line 40 "/Views/Settings/Partials/Statistics.cshtml"
 // Awaited so the help text lands inside the column before the closing literal is written.
 await Html.RenderPartialAsync("~/Views/Settings/Partials/_SettingHelp.cshtml", NorvaVel.Reports.Web.Models.ConfigurationSettingHelp.Get("ReportsConfiguration","QueueDashboardPollingSeconds"));

#line default
#line hidden
#nullable disable
            // Closes the last column and the row opened at the top.
            WriteLiteral("\t</div>\r\n</div>\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// All three initial values (the switch and both number boxes) are read from this
        /// per-request options view.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IOptionsSnapshot<NorvaVel.Reports.Core.Models.Options.ReportsConfigurationOptions> options { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Supplies both the DevExtreme builders and the RenderPartialAsync calls.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
