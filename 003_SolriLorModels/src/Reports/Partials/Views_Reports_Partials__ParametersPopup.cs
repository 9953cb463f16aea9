/*
 * Renders a hidden DevExtreme popup that serves as a modal dialog for report parameters, with a
 * custom title bar holding a heading, an instruction line and a close button. It starts with
 * Visible(false) and nothing here shows it, so client script must open it through its dxPopup
 * instance, looked up by the id reportsParamtersPopup. The close button hides the popup through
 * that same id, so the ID call and the selector string in the handler must be kept identical.
 */
namespace SolriLor.Models.Reports.Partials
{
    #line hidden
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Views/Reports/Partials/_ParametersPopup.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Views/Reports/Partials/_ParametersPopup.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Views/Reports/Partials/_ParametersPopup.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Views/Reports/Partials/_ParametersPopup.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Views/Reports/Partials/_ParametersPopup.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/Views/Reports/Partials/_ParametersPopup.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/Views/Reports/Partials/_ParametersPopup.cshtml"

#line default
#line hidden
#nullable disable
    /// <summary>
    /// These attributes pair the class with SHA1 checksums of the _ParametersPopup.cshtml view and
    /// of _ViewImports.cshtml.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"337d46175c9a21a10faf8a987f62cd25230ab7fe", @"/Views/Reports/Partials/_ParametersPopup.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Reports_Partials__ParametersPopup : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// RazorInject properties are set by the view engine before ExecuteAsync runs; only Html is
        /// used, to build the popup and its button.
        /// </summary>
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
        /// All output comes from the single Write call, and the title template's HTML is written
        /// only when the popup builder renders that template.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Position places the popup's top centre at the top centre of the browser window, and
            // JS("window") passes the bare script identifier rather than a quoted string. With
            // Shading on, dragging off and CloseOnOutsideClick(false), the user can dismiss the
            // popup only through a close control or script.
            Write(Html.DevExtreme().Popup()
				.ID("reportsParamtersPopup")
				.Width("1000px")
				.Height("640px")
				.Height("auto")
				.Position(pos => pos
					.My(DevExtreme.AspNet.Mvc.HorizontalAlignment.Center, DevExtreme.AspNet.Mvc.VerticalAlignment.Top)
					.At(DevExtreme.AspNet.Mvc.HorizontalAlignment.Center, DevExtreme.AspNet.Mvc.VerticalAlignment.Top)
					.Of(new DevExtreme.AspNet.Mvc.JS("window"))
				)
				.ShowTitle(true)
				.Title("")
				.Visible(false)
				.Shading(true)
				.DragEnabled(false)
				.CloseOnOutsideClick(false)
				.ShowCloseButton(true)
				.TitleTemplate(new DevExtreme.AspNet.Mvc.RazorBlock(item => new global::Microsoft.AspNetCore.Mvc.Razor.HelperResult(async (__razor_template_writer) => {
					// PushWriter redirects the following writes into the title template; PopWriter
					// at the end must pair with it so the page writer is restored.
					PushWriter(__razor_template_writer);
					// The title bar is a 42px-high row with the heading and instruction floated
					// left and the close button floated right.
					WriteLiteral("\r\n\t\t\t<div style=\"width:100%; margin-top:6px; margin-bottom:6px; height:42px\">\r\n\t\t\t\t<div style=\"float:left\">\r\n\t\t\t\t\t<div style=\" font-size: 20px; font-weight: 500;\">Parameters</div>\r\n\t\t\t\t\t<label>Please enter or select your parameters value(s):</label>\r\n\t\t\t\t</div>\r\n\t\t\t\t<div style=\"float:right\">\r\n\t\t\t\t\t");
					// Unlike the Menu buttons, OnClick here takes the JS wrapper's Value, a plain
					// string emitted as the handler, which finds the popup by its id and calls
					// hide() on its dxPopup instance.
					Write(Html.DevExtreme().Button()
						.ID("closePopupDx")
						.Icon("close")
						.Text("")
						.StylingMode(DevExtreme.AspNet.Mvc.ButtonStylingMode.Contained)
						.OnClick(new DevExtreme.AspNet.Mvc.JS("function(e){ $('#reportsParamtersPopup').dxPopup('instance').hide();}").Value));
					// Closes the right-hand float div and the title bar container opened in the
					// literal above.
					WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</div>\r\n\t\t");
					PopWriter();
				}))));
        }
    }
}
#pragma warning restore 1591
