/*
 * Writes a hidden user-edit popup followed by a set of named client templates: six lists, one
 * single-pick user list and one user-defined-field grid. None of the templates has its own data.
 * Each reads its items from component.getDataSource() and its starting selection from
 * component.option("value"), where component is a variable the template script expects in its
 * scope. Each one writes its selection back with component.option('value', keys), so the hosting
 * widget's value always mirrors what is picked. The template names are distinct across both loops
 * and the single templates, so each can be looked up by name. The order in which they are written
 * does not matter.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#line 1 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
using Microsoft.AspNetCore.Mvc.RazorPages;

#line default
#line hidden
#line 2 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
using DevExtreme.AspNet.Mvc;

#line default
#line hidden
#line 3 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"

#line default
#line hidden
    using Microsoft.Extensions.Primitives;
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"04fc7a5d3406a3654d89c639dac9a85224b01f76", @"/Views/Management/Partials/_Templates.cshtml")]
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__Templates : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The popup starts hidden with an empty title and no content. It cannot be dragged,
            // and clicking outside does not close it, so only its close button or script can
            // dismiss it.
            Write(Html.DevExtreme().Popup()
                .ID("userEditPopup")
                .Width("700px")
                .Height("auto")
                .Position(pos => pos.My(HorizontalAlignment.Center, VerticalAlignment.Top)
                    .At(HorizontalAlignment.Center, VerticalAlignment.Top)
                    .Of(new JS("window")))
                .ShowTitle(true)
                .Title("")
                .Visible(false)
                .DragEnabled(false)
                .CloseOnOutsideClick(false)
                .ShowCloseButton(true)
            );

            WriteLiteral("\r\n\r\n");
            // The loop runs for i = 2, 3, 4 and 5, writing templates listTemplateDx2 to
            // listTemplateDx5 with lists listCtrlDx2 to listCtrlDx5. Their items are keyed,
            // searched and shown by Value, so the keys stored in the host's value are Value
            // strings.
            for (int i= 2; i<= 5;i++)
            {
                #nullable restore
#line 19 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
                // NamedTemplate collects the output written inside the using block into a template
                // with that name. Disposing it at the end of the block closes that template, so
                // each pass through the loop yields a separate template.
                using (Html.DevExtreme().NamedTemplate($"listTemplateDx{i}"))
                {

                #line default
                #line hidden
#nullable disable
                    // The JS arguments are written as raw script and run in the browser, not on
                    // the server. SelectionMode All adds a select-all check box, and ScrollBottom
                    // loads the next page when the user scrolls to the end.
                    Write(Html.DevExtreme().List()
                    .ID($"listCtrlDx{i}")
                    .Height(300)
                    .DataSource(new JS("component.getDataSource()"))
                    .PageLoadMode(ListPageLoadMode.ScrollBottom)
                    .SelectedItemKeys(new JS("component.option(\"value\")"))
                    .ShowSelectionControls(true)
                    .SelectionMode(ListSelectionMode.All)
                    .SearchEnabled(true)
                    .SearchMode(CollectionSearchMode.Contains)
                    .SearchExpr("Value")
                    .DisplayExpr("Value")
                    .KeyExpr("Value")
                    .ItemTemplate("<%- Value %>")
                    .ScrollByContent(true)
                    .ScrollingEnabled(true)
                    .ShowScrollbar(ShowScrollbarMode.Always)
                    .UseNativeScrolling(true)
                    .OnSelectionChanged(@"(e) => { var keys = e.component.option('selectedItemKeys'); component.option('value', keys); }"));
                #nullable restore
#line 38 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
                }
                #line default
                #line hidden
#nullable disable
            }
            // With i = 0 and 1 this writes listTemplateDx0 and listTemplateDx1, which do not clash
            // with the names 2 to 5 above. These lists show and search by Name but key by Id, so
            // the host's value holds Ids, not names.
            for (int i= 0; i<= 1;i++)
            {
                #nullable restore
#line 39 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
                using (Html.DevExtreme().NamedTemplate($"listTemplateDx{i}"))
                {

                #line default
                #line hidden
#nullable disable
                    Write(Html.DevExtreme().List()
                    .ID($"listCtrlDx{i}")
                    .Height(300)
                    .DataSource(new JS("component.getDataSource()"))
                    .SelectedItemKeys(new JS("component.option(\"value\")"))
                    .PageLoadMode(ListPageLoadMode.ScrollBottom)
                    .ShowSelectionControls(true)
                    .SearchEnabled(true)
                    .SearchMode(CollectionSearchMode.Contains)
                    .SearchExpr("Name")
                    .SelectionMode(ListSelectionMode.All)
                    .DisplayExpr("Name")
                    .KeyExpr("Id")
                    .ScrollByContent(true)
                    .ScrollingEnabled(true)
                    .ShowScrollbar(ShowScrollbarMode.Always)
                    .ItemTemplate("<%- Name %>")
                    .UseNativeScrolling(true)
                    .OnSelectionChanged(@"(e) => { var keys = e.component.option('selectedItemKeys'); component.option('value', keys); }"));
                #nullable restore
#line 59 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
                }
                #line default
                #line hidden
#nullable disable
            }
            WriteLiteral("\r\n");
#nullable restore
#line 61 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
            // Single selection keyed on CurrentId and shown by Email. selectedItemKeys is still an
            // array, so the host's value becomes a one-element array such as [42] rather than the
            // bare key.
            using (Html.DevExtreme().NamedTemplate("newUserForReportsNamedTemplateDx"))
            {

            #line default
            #line hidden
#nullable disable
                Write(Html.DevExtreme().List()
                    .ID("newUserForReportsCtrlDx")
                    .Height(300)
                    .DataSource(new JS("component.getDataSource()"))
                    .PageLoadMode(ListPageLoadMode.ScrollBottom)
                    .SelectedItemKeys(new JS("component.option(\"value\")"))
                    .ShowSelectionControls(true)
                    .SelectionMode(ListSelectionMode.Single)
                    .SearchEnabled(true)
                    .SearchMode(CollectionSearchMode.Contains)
                    .SearchExpr("Email")
                    .DisplayExpr("Email")
                    .KeyExpr("CurrentId")
                    .ItemTemplate("<%- Email %>")
                    .ScrollByContent(true)
                    .ScrollingEnabled(true)
                    .ShowScrollbar(ShowScrollbarMode.Always)
                    .UseNativeScrolling(true)
                    .OnSelectionChanged(@"(e) => { var keys = e.component.option('selectedItemKeys'); component.option('value', keys); }"));
            #nullable restore
#line 77 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
            }

            #line default
            #line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 79 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
            using (Html.DevExtreme().NamedTemplate("userDefinedFieldsTemplateDx"))
            {

            #line default
            #line hidden
#nullable disable
                // Multiple row selection copies selectedRowKeys into the host's value. A page size
                // of 1000 shows up to 1000 rows at once within the fixed 600-pixel height.
                Write(Html.DevExtreme().DataGrid()
                    .ID($"userDefinedFieldsGridDx")
                    .DataSource(new JS("component.getDataSource()"))
                    .Columns(columns => {
                        columns.Add().DataField("Name").Width("25%").AllowEditing(false);
                        columns.Add().DataField("QueryIdentifier").Width("25%").AllowEditing(false);
                        // For each row the cell uses the row's Id: it finds the matching entry in
                        // UserDefinedFields (the one whose DefinedFieldId equals that Id) and
                        // takes its Value, or uses null when the row has no such list. It then
                        // appends a text box with that value. For Id 7 the box's element id is
                        // 'dfValueDx7', which lets script read back the entered value for that
                        // field.
                        columns.Add().DataField("Id").Caption("Value").Width("30%").AllowEditing(true).CellTemplate(new JS("function(e,i) {     var value = null;if(i.data.UserDefinedFields && i.data.UserDefinedFields.length > 0) {     value = i.data.UserDefinedFields.filter((f) => { return f.DefinedFieldId == i.value ; })[0].Value; }e.append($('<div>').dxTextBox({elementAttr: {id: 'dfValueDx' +i.value}, value: value, placeholder: 'Enter value...'}));}"));
                    })
                    .HoverStateEnabled(true)
                    .Paging(p => p.PageSize(1000))
                    .FilterRow(f=>f.Visible(true))
                    .Height(600)
                    .Selection(s => s.Mode(SelectionMode.Multiple))
                    .SelectedRowKeys(new JS("component.option(\"value\")"))
                    .OnSelectionChanged(@"(e) => { var keys = e.component.option('selectedRowKeys'); component.option('value', keys); }"));
            #nullable restore
#line 99 "D:\DevPlatform\NorvaVel.Reports.Web\Views\Management\Partials\_Templates.cshtml"
            }

            #line default
            #line hidden
#nullable disable
        }

        #pragma warning restore 1998
        /// <summary>
        /// The Razor runtime sets these injected helpers when the page is activated; Html is what
        /// every DevExtreme builder above starts from.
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
    }
}
#pragma warning restore 1591
