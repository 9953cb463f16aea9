/*
 * Renders the report parameters held in the view model, a sequence of Parameter objects, as a
 * DevExtreme DataGrid with one row per parameter and two columns, Name and Value. The whole
 * sequence is bound as a local array, so its contents are written into the page at render time,
 * and the grid's scrolling and header filtering then run in the browser without further requests.
 * The grid's DOM id is parameterGridDx.
 */
namespace SolriLor.Models.Reports.Partials
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Views/Reports/Partials/_Parameters.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Views/Reports/Partials/_Parameters.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Views/Reports/Partials/_Parameters.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Views/Reports/Partials/_Parameters.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Views/Reports/Partials/_Parameters.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/Views/Reports/Partials/_Parameters.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/Views/Reports/Partials/_Parameters.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "/Views/Reports/Partials/_Parameters.cshtml"

#line default
#line hidden
#nullable disable
    /// <summary>
    /// These attributes pair the class with SHA1 checksums of the _Parameters.cshtml view and of
    /// _ViewImports.cshtml.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"aa3653fe84daaa050e7476217a37ab1739fe4f46", @"/Views/Reports/Partials/_Parameters.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Reports_Partials__Parameters : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<IEnumerable<NorvaVel.Reports.Core.Models.Parameter>>
    {
        /// <summary>
        /// RazorInject properties are set by the view engine before ExecuteAsync runs; Html is
        /// typed to the model so AddFor lambdas can name Parameter members.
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
        public IHtmlHelper<IEnumerable<NorvaVel.Reports.Core.Models.Parameter>> Html { get; private set; }
        /// <summary>
        /// The model is read once, inside the grid's data source; an empty sequence renders a grid
        /// with no rows.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n\t");
            // Virtual scrolling renders only the rows in view, and Array().Data(Model) embeds
            // every parameter in the page rather than loading them from a URL.
            Write(Html.DevExtreme().DataGrid<NorvaVel.Reports.Core.Models.Parameter>()
					.ID("parameterGridDx")
					.ElementAttr(new { @class = "dx-card wide-card" })
					.Scrolling(scrolling => { scrolling.Mode(DevExtreme.AspNet.Mvc.GridScrollingMode.Virtual); })
					.DataSource(d => d.Array().Data(Model))
					.ShowBorders(true)
					.FilterRow(f => f.Visible(false))
					.ColumnAutoWidth(true)
					.AllowColumnReordering(true)
					.AllowColumnResizing(true)
					.Columns(columns => {
						// AddFor builds each column from the property expression, taking its data
						// field, and caption unless overridden, from the Name and Value members;
						// other Parameter members get no column.
						columns.AddFor(m => m.Name);

						columns.AddFor(m => m.Value);
					})
					.HeaderFilter(f => f.Visible(true).AllowSearch(true)));
            WriteLiteral("\r\n)\r\n");
        }
    }
}
#pragma warning restore 1591
