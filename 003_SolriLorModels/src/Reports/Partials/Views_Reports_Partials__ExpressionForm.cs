/*
 * Renders an expression entry form in a row of columns: a searchable select box for the column
 * type, a text box for the column name, a text area for the expression and a button. Markup
 * literals and widget output are appended in strict alternation, so each widget lands inside the
 * div opened by the literal written just before it. The button submits nothing itself; it passes
 * the click to the client-side View.ExpresionSubmit function, so any script collecting the entered
 * values depends on the element IDs set here.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Reports.Partials
{
    #line hidden
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ModelBinding;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.ViewFeatures.Buffers;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using SolriLor;
    using SolriLor.Models;
    using System.Linq;
    using System.Threading.Tasks;
    using SolriLor.Models.Reports;
    using SolriLor.Models.Reports.Partials;
    using DevExpress.XtraReports.UI;
    using NorvaVel.Reports.Database;
    using DevExtreme.AspNet.Mvc;
    using DevExtreme.AspNet.Mvc.Builders;
    

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"af85ae32cb0761f56ab322e66608e4473d3558f9", @"/Views/Reports/Partials/_ExpressionForm.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Reports_Partials__ExpressionForm : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Contains no await even though it is async, which is why warning 1998 is switched off
        /// around it; the injected Html helper must already be set when it runs.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n<div class=\"row\">\r\n\t<div class=\"col-6\">\r\n\t\t");
            // The type list is a fixed array of three strings; with MinSearchLength 3 and
            // ShowDataBeforeSearch on, all three are listed at once and the contains-search
            // filters only after three typed characters, e.g. typing ing narrows the list to
            // String.
            Write(Html.DevExtreme().SelectBox()
				  .ID("expTypeDx")
				  .Placeholder("Select column type")
				  .ValidationMessageMode(ValidationMessageMode.Always)
				  .DataSource(d => d.Array().Data(new [] { "Number", "String", "DateTime" }))
				  .ShowClearButton(true)
				  .SearchEnabled(true)
				  .SearchMode(DropDownSearchMode.Contains)
				  .MinSearchLength(3)
				  .ShowDataBeforeSearch(true)
			)
        ;
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-6\">\r\n\t\t");
            Write(Html.DevExtreme().TextBox()
				  .ID("expColumnNameDx")
				  .Width("100%")
				  .Placeholder("Enter column name...")
			)
        ;
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"col-12 py-3\">\r\n\t\t");
            Write(Html.DevExtreme().TextArea()
				  .ID("expStringDx")
				  .Width("100%")
				  .Placeholder("Enter expression...")
			)
        ;
            WriteLiteral("\r\n\t</div>\r\n\t<div class=\"offset-6 col-6 py-3\">\r\n\t\t");
            // UseSubmitBehavior(false) keeps the button from submitting any surrounding form, so
            // the JS click handler is its only action; the handler name is written into the page
            // as text, so renaming the client function means changing this string too.
            Write(Html.DevExtreme().Button()
				  .ID("submitExpBtnDx")
				  .Height("36px")
				  .Text("Add Expression")
				  .Width("100%")
				  .Type(ButtonType.Default)
				  .UseSubmitBehavior(false)
				  .OnClick(new JS("function(e) {View.ExpresionSubmit(e);}").Value)
			)
        ;
            // Closes both the last column div and the outer row div.
            WriteLiteral("\r\n\t</div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled by dependency injection before ExecuteAsync
        /// runs; Html is the one read by this class.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
