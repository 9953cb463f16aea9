/*
 * Renders the parameter prompt popup as a paged wizard. Parameters are grouped by PromptPage and
 * each group becomes a page div. The div holds a scroll view with one container per parameter,
 * sorted by Order, and a partial view chosen by the parameter's Type. Hidden lastPage and
 * currentPage inputs carry the paging state, and only page 1 starts visible. With no parameters,
 * both inputs are "1", the download partial appears when TempData marks a download execution, and
 * a red notice replaces the pages. A footer always adds Back, Next and Finish buttons.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Parameters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using NorvaVel.Reports.Web;
#nullable restore
#line 1 "/Views/Parameters/ParametersInitializer.cshtml"
using Microsoft.AspNetCore.Mvc.Rendering;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Views/Parameters/ParametersInitializer.cshtml"
using NorvaVel.Reports.Core;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Views/Parameters/ParametersInitializer.cshtml"
using NorvaVel.Reports.Core.Interfaces;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Views/Parameters/ParametersInitializer.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Views/Parameters/ParametersInitializer.cshtml"
using DevExtreme.AspNet.Mvc;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"e0d6346e9bd5992003a249207e69902052b47cff", @"/Views/Parameters/ParametersInitializer.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Parameters_ParametersInitializer : Microsoft.AspNetCore.Mvc.Razor.RazorPage<List<Parameter>>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
#nullable restore
#line 9 "/Views/Parameters/ParametersInitializer.cshtml"
  
	// The flag is false when TempData has no "DownloadExecution" entry; when present, the entry is
	// cast to bool.
	var isDownloadExecution = TempData["DownloadExecution"] != null ? (bool)TempData["DownloadExecution"] : false;

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 13 "/Views/Parameters/ParametersInitializer.cshtml"
// The token is written once for the whole popup; the combobox remote loads read it from
// input[name="__RequestVerificationToken"].
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n<div id=\"paramsPopupContent\">\r\n");
#nullable restore
#line 16 "/Views/Parameters/ParametersInitializer.cshtml"
 if (Model.Any())
	{
        // lastPage is the highest PromptPage, not the number of groups. For example, pages 1 and 3
        // give lastPage 3 with only two page divs.
        var lastPage = Model.Max(m => m.PromptPage);
        var currentPage = 1;

		// GroupBy yields groups in order of each page's first appearance in the list, so page divs
		// are not sorted by page number. Only the parameters inside a page are sorted, by Order.
		var groups = from parameter in Model
					 group parameter by parameter.PromptPage into p
					 select new
					 {
						 Page = p.Key,
						 Parameters = p.OrderBy(o => o.Order).ToList()
					 };

#line default
#line hidden
#nullable disable
#nullable restore
#line 28 "/Views/Parameters/ParametersInitializer.cshtml"
Write(Html.Hidden("lastPage", lastPage));

#line default
#line hidden
#nullable disable
#nullable restore
#line 29 "/Views/Parameters/ParametersInitializer.cshtml"
   Write(Html.Hidden("currentPage", currentPage));

#line default
#line hidden
#nullable disable
#nullable restore
#line 30 "/Views/Parameters/ParametersInitializer.cshtml"
         foreach (var group in groups)
		{
			// The div id is "page" plus the number, for example "page2".
			var id = $"page{group.Page}";

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div");
            BeginWriteAttribute("id", " id=\"", 615, "\"", 627, 1);
#nullable restore
#line 33 "/Views/Parameters/ParametersInitializer.cshtml"
WriteAttributeValue("", 620, id, 620, 7, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"row no-gutters\"");
            BeginWriteAttribute("style", " style=\"", 651, "\"", 708, 1);
#nullable restore
#line 33 "/Views/Parameters/ParametersInitializer.cshtml"
// Only pages numbered above 1 are hidden; page 1, and any page 0 or below, start visible.
WriteAttributeValue(" ", 659, Html.Raw(group.Page > 1 ? "display:none;" : ""), 660, 48, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n\t\t\t\t<div class=\"col-2 brand-block\">\r\n\r\n\t\t\t\t</div>\r\n\t\t\t\t<div class=\"col-10\">\r\n\t\t\t\t\t");
#nullable restore
#line 37 "/Views/Parameters/ParametersInitializer.cshtml"
               // Each page gets its own scroll view, "paramScrollViewDx<page>", with a fixed 462px
               // height and an always-visible scrollbar.
               Write(Html.DevExtreme().ScrollView().ID("paramScrollViewDx" + group.Page.ToString()).ScrollByContent(true).ScrollByThumb(true).Height("462px").ShowScrollbar(ShowScrollbarMode.Always).Content(
        new RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async (templateWriter) =>
        {
			// Template content must go to templateWriter, so PushWriter redirects output until the
			// matching PopWriter; unbalanced calls would send later markup to the wrong writer.
			PushWriter(templateWriter);
			WriteLiteral("\r\n\r\n");
			// The download partial appears only at the top of page 1.
			if (isDownloadExecution && group.Page == 1)
			{
				await Html.RenderPartialAsync("Partials/_Download");
			}
			WriteLiteral("\r\n");
			foreach (var param in group.Parameters)
			{
				WriteLiteral("\t\t\t\t\t\t\t<div class=\"p-lg-3 p-2 \"");
				BeginWriteAttribute("id", " id=\"", 1233, "\"", 1276, 1);
				// Disabled parameters are still rendered, only hidden through the container style;
				// the container id is the parameter's client id plus "_Container".
				WriteAttributeValue("", 1238, param.ClientId() + "_Container", 1238, 38, false);
				EndWriteAttribute();
				BeginWriteAttribute("style", " style=\"", 1277, "\"", 1328, 1);
				WriteAttributeValue("", 1285, param.Enabled ? "" : "display:none;", 1285, 43, false);
				EndWriteAttribute();
				WriteLiteral(">\r\n");
				// Type is compared with exact, case-sensitive strings. Any other type leaves an
				// empty container, and both "IN" variants share the _IN partial.
				if (param.Type == "Combobox")
				{
					await Html.RenderPartialAsync("Partials/_Combobox", param);
				}
				else if (param.Type == "Date Time Picker")
				{
					await Html.RenderPartialAsync("Partials/_DateTimePicker", param);
				}
				else if (param.Type == "Value")
				{
					await Html.RenderPartialAsync("Partials/_Value", param);
				}
				else if (param.Type == "IN" || param.Type == "IN No Parenthesis")
				{
					await Html.RenderPartialAsync("Partials/_IN", param);
				}
				WriteLiteral("\t\t\t\t\t\t\t</div>\r\n");
			}
			WriteLiteral("\t\t\t\t\t");
			PopWriter();
		}))
        ));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</div>\r\n");
#nullable restore
#line 61 "/Views/Parameters/ParametersInitializer.cshtml"
		}

	}
	else
	{		
		
#line default
#line hidden
#nullable disable
#nullable restore
#line 64 "/Views/Parameters/ParametersInitializer.cshtml"
   // With no parameters, both paging inputs are fixed to "1".
   Write(Html.Hidden("lastPage", "1"));

#line default
#line hidden
#nullable disable
#nullable restore
#line 64 "/Views/Parameters/ParametersInitializer.cshtml"
                            Write(Html.Hidden("currentPage", "1"));

#line default
#line hidden
#nullable disable
#nullable restore
#line 64 "/Views/Parameters/ParametersInitializer.cshtml"
                                                              
		if (isDownloadExecution)
		{
			

#line default
#line hidden
#nullable disable
#nullable restore
#line 66 "/Views/Parameters/ParametersInitializer.cshtml"
       await Html.RenderPartialAsync("Partials/_Download");

#line default
#line hidden
#nullable disable
#nullable restore
#line 66 "/Views/Parameters/ParametersInitializer.cshtml"
                                                                     
		}

#line default
#line hidden
#nullable disable
            // The notice always follows the download partial, if that partial was shown.
            WriteLiteral("\t\t<h2 style=\"color:red\">Parameters not defined for this report</h2>\r\n");
#nullable restore
#line 69 "/Views/Parameters/ParametersInitializer.cshtml"
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t<div class=\"footer-line\">\r\n\t</div>\r\n\r\n\t<div class=\"row pt-3 no-gutters\">\r\n\t\t<div class=\"offset-6 col-6\">\r\n\t\t\t<div style=\"float:right\">\r\n\r\n\t\t\t\t");
#nullable restore
#line 79 "/Views/Parameters/ParametersInitializer.cshtml"
           // Back and Next are identified only by their ids; no click handlers are attached here.
           Write(Html.DevExtreme().Button().ID("backPageDx").Text("< Back").Type(ButtonType.Normal).Width(100));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t");
#nullable restore
#line 80 "/Views/Parameters/ParametersInitializer.cshtml"
           Write(Html.DevExtreme().Button().ID("nextPageDx").Text("Next >").Type(ButtonType.Normal).Width(100));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t");
#nullable restore
#line 81 "/Views/Parameters/ParametersInitializer.cshtml"
           // Finish starts disabled whenever at least one parameter exists, and enabled when there
           // are none.
           Write(Html.DevExtreme().Button().ID("submitParamsDx").Text("Finish").Visible(true).Disabled(Model.Any()).Type(ButtonType.Normal).Width(100));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n\t\t</div>\r\n\t</div>\r\n</div>\r\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// The helper is typed over the whole parameter list, and partials receive single
        /// parameters explicitly.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<List<Parameter>> Html { get; private set; }
    }
}
#pragma warning restore 1591
