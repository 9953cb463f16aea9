/*
 * Renders the Queue and Threads block of the settings form as HTML: a heading, then five number
 * editors, each starting at the current value of one ReportsConfigurationOptions property. Every
 * editor is followed by its help text, rendered by the shared _SettingHelp partial from the entry
 * that ConfigurationSettingHelp.Get returns for section "ReportsConfiguration" and the key the
 * editor uses as its name and ID. All values come from the injected options snapshot for the
 * current request. Output is written strictly in sequence, so each literal closes the column that
 * the one before it opened.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Settings.Partials
{
    #line default
    using System;
    using System.Collections.Generic;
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
    #line (1,9)-(10,7) "/Views/Settings/Partials/QueueandThreads.cshtml"


#line default
#line hidden
#nullable disable
    #nullable restore
    /// <summary>
    /// The two SHA-256 checksums tie this page by content to its view file and the shared imports
    /// file, and the Identifier entry is the view path used to locate this page.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"70bce5c2c0f2a7c9631a96622afb4fb849439be34c3c6db253c5ea1a8c8212c7", @"/Views/Settings/Partials/QueueandThreads.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Settings/Partials/QueueandThreads.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Settings_Partials_QueueandThreads : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #nullable restore
#line default
#line hidden
#nullable disable

#pragma warning disable 1998
        /// <summary>
        /// Writes the whole fragment into the page output from top to bottom. No model is read,
        /// since the page type is dynamic, so every value comes from options.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Opens the outer row, writes the heading and rule, and opens the first column; that
            // div stays open until the literal after the help partial closes it.
            WriteLiteral("\r\n\r\n<div class=\"row\">\r\n\t<div class=\"col-12 py-1\">\r\n\t\t<div class=\"h2\">Queue and Threads</div>\r\n\t\t<hr style=\"width:100%; color:#ccc\" />\r\n\t</div>\r\n\t\r\n\t<div class=\"col-12 py-1\">\r\n\t\t");
            // Name and ID are the same key, so the posted field and client script both find the
            // value under the property name it came from. Step(1) makes each spin press change the
            // value by one, and Min(1) sets the lowest value allowed; no Max is set, so there is
            // no upper bound.
            Write(
#nullable restore
#line 9 "/Views/Settings/Partials/QueueandThreads.cshtml"
 Html.DevExtreme().NumberBox()
		.Name("SchedulerParallelThreads")
		.ID("SchedulerParallelThreads")
		.Value(options.Value.SchedulerParallelThreads)
		.Label("Scheduled Reports Parallel Threads")
		.LabelMode(DevExtreme.AspNet.Mvc.EditorLabelMode.Floating)
		.Step(1)
		.Min(1)
		.ShowSpinButtons(true)
		.ValidationMessageMode(DevExtreme.AspNet.Mvc.ValidationMessageMode.Auto)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n");
#nullable restore
#line 18 "/Views/Settings/Partials/QueueandThreads.cshtml"
 // RenderPartialAsync writes into the same output as the literals, so it is awaited here to keep
 // the help text between the editor and the closing div.
 await Html.RenderPartialAsync("~/Views/Settings/Partials/_SettingHelp.cshtml", NorvaVel.Reports.Web.Models.ConfigurationSettingHelp.Get("ReportsConfiguration","SchedulerParallelThreads"));

#line default
#line hidden
#nullable disable
            // Closes the first column and opens the next; each remaining setting repeats the same
            // sequence of editor, help and close.
            WriteLiteral("\t</div>\r\n\t<div class=\"col-12 py-1\">\r\n\t\t");
            Write(
#nullable restore
#line 21 "/Views/Settings/Partials/QueueandThreads.cshtml"
 Html.DevExtreme().NumberBox()
		.Name("SchedulerBackgroundTaskQueueCapacity")
		.ID("SchedulerBackgroundTaskQueueCapacity")
		.Value(options.Value.SchedulerBackgroundTaskQueueCapacity)
		.Label("Scheduled Reports Capacity")
		.LabelMode(DevExtreme.AspNet.Mvc.EditorLabelMode.Floating)
		.Step(1)
		.Min(1)
		.ShowSpinButtons(true)
		.ValidationMessageMode(DevExtreme.AspNet.Mvc.ValidationMessageMode.Auto)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n");
#nullable restore
#line 30 "/Views/Settings/Partials/QueueandThreads.cshtml"
 await Html.RenderPartialAsync("~/Views/Settings/Partials/_SettingHelp.cshtml", NorvaVel.Reports.Web.Models.ConfigurationSettingHelp.Get("ReportsConfiguration","SchedulerBackgroundTaskQueueCapacity"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\t</div>\r\n\t<div class=\"col-12 py-1\">\r\n\t\t");
            // The label reads Server Administration Capacity, but the editor posts under
            // BackgroundTaskQueueCapacity, so code reading the form must use that key.
            Write(
#nullable restore
#line 33 "/Views/Settings/Partials/QueueandThreads.cshtml"
 Html.DevExtreme().NumberBox()
		.Name("BackgroundTaskQueueCapacity")
		.ID("BackgroundTaskQueueCapacity")
		.Value(options.Value.BackgroundTaskQueueCapacity)
		.Label("Server Administration Capacity")
		.LabelMode(DevExtreme.AspNet.Mvc.EditorLabelMode.Floating)
		.Step(1)
		.Min(1)
		.ShowSpinButtons(true)
		.ValidationMessageMode(DevExtreme.AspNet.Mvc.ValidationMessageMode.Auto)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n");
#nullable restore
#line 42 "/Views/Settings/Partials/QueueandThreads.cshtml"
 await Html.RenderPartialAsync("~/Views/Settings/Partials/_SettingHelp.cshtml", NorvaVel.Reports.Web.Models.ConfigurationSettingHelp.Get("ReportsConfiguration","BackgroundTaskQueueCapacity"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\t</div>\r\n\t<div class=\"col-12 py-1\">\r\n\t\t");
            Write(
#nullable restore
#line 45 "/Views/Settings/Partials/QueueandThreads.cshtml"
 Html.DevExtreme().NumberBox()
		.Name("QueueDownloadReportsParallelThreads")
		.ID("QueueDownloadReportsParallelThreads")
		.Value(options.Value.QueueDownloadReportsParallelThreads)
		.Label("Queue & Download Reports Parallel Threads")
		.LabelMode(DevExtreme.AspNet.Mvc.EditorLabelMode.Floating)
		.Step(1)
		.Min(1)
		.ShowSpinButtons(true)
		.ValidationMessageMode(DevExtreme.AspNet.Mvc.ValidationMessageMode.Auto)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n");
#nullable restore
#line 54 "/Views/Settings/Partials/QueueandThreads.cshtml"
 await Html.RenderPartialAsync("~/Views/Settings/Partials/_SettingHelp.cshtml", NorvaVel.Reports.Web.Models.ConfigurationSettingHelp.Get("ReportsConfiguration","QueueDownloadReportsParallelThreads"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\t</div>\r\n\t<div class=\"col-12 py-1\">\r\n\t\t");
            Write(
#nullable restore
#line 57 "/Views/Settings/Partials/QueueandThreads.cshtml"
 Html.DevExtreme().NumberBox()
		.Name("QueueDownloadReportsCapacity")
		.ID("QueueDownloadReportsCapacity")
		.Value(options.Value.QueueDownloadReportsCapacity)
		.Label("Queue & Download Reports Capacity")
		.LabelMode(DevExtreme.AspNet.Mvc.EditorLabelMode.Floating)
		.Step(1)
		.Min(1)
		.ShowSpinButtons(true)
		.ValidationMessageMode(DevExtreme.AspNet.Mvc.ValidationMessageMode.Auto)

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n");
#nullable restore
#line 66 "/Views/Settings/Partials/QueueandThreads.cshtml"
 await Html.RenderPartialAsync("~/Views/Settings/Partials/_SettingHelp.cshtml", NorvaVel.Reports.Web.Models.ConfigurationSettingHelp.Get("ReportsConfiguration","QueueDownloadReportsCapacity"));

#line default
#line hidden
#nullable disable
            // Closes the last column and the outer row opened by the first literal; without it,
            // whatever follows on the page would nest inside this block.
            WriteLiteral("\t</div>\r\n</div>\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// IOptionsSnapshot gives the options as bound for the current request, so a reloaded
        /// configuration change shows on the next render.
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
        /// Drives both the DevExtreme builders and the help partial calls.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
