/*
 * Renders a single data grid that loads its rows from the GetExpressionData action of the Reports
 * controller and lets the user filter, group and page them in the browser. The whole view is one
 * Write of a fluent builder chain, so every option is fixed at render time and the only server
 * dependency is the load action named here. Rows are identified by their ID field, which the
 * records returned by that action have to carry.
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
    using System.Threading.Tasks;
    using SolriLor.Models.Reports;
    using SolriLor.Models.Reports.Partials;
    using DevExpress.XtraReports.UI;
    using NorvaVel.Reports.Database;
    using DevExtreme.AspNet.Mvc;
    using DevExtreme.AspNet.Mvc.Builders;
    

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"cb39339428be2964d17f61492bbf7b2be0d66c40", @"/Views/Reports/Partials/_ExpressionGrid.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Reports_Partials__ExpressionGrid : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            Write(Html.DevExtreme().DataGrid()
				.ID("expressionGridDx")
				.ShowBorders(true)
				.LoadPanel(loadPanel => {
					loadPanel.Enabled(true);
				})
				.Scrolling(scrolling =>
				{
					// Virtual mode loads and renders rows as the user scrolls rather than all at
					// once.
					scrolling.Mode(GridScrollingMode.Virtual);
				})
				.ColumnAutoWidth(true)
				.DataSource(d => d.Mvc()
					.Controller("Reports")
					.LoadAction("GetExpressionData")
					.Key("ID")
				)
				.FilterBuilderPopup(p => {p.Position(pos => pos.At(HorizontalAlignment.Center, VerticalAlignment.Top)
					.My(HorizontalAlignment.Center, VerticalAlignment.Top)
					.Offset(0, 10));})
				.FilterRow(f => f.Visible(true))
				.GroupPanel(g => g.Visible(true))
				.Grouping(g => g.AllowCollapsing(true))
				.FilterPanel(f => f.Visible(true))
				.HeaderFilter(f => f.Visible(true))
				.Paging(p => p.PageSize(10))
				.Pager(p => {
					p.ShowPageSizeSelector(true)
					.AllowedPageSizes(new[] { 5, 10, 20 })
					.ShowInfo(true);
				})
			)
        ;
        }
        #pragma warning restore 1998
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
