/*
 * Renders the report scheduler page: three script tags whose URLs are resolved from the app root
 * and stamped with a file version, then a scheduler widget bound to the Reports controller. The
 * scheduler loads through GetScheduledReports, adds through AddReportSchedule and deletes through
 * Delete, all over POST, and calls the page's AddToken function before each request. Every script
 * tag goes through WriteScriptTagAsync, which works on the page's shared tag helper fields, so its
 * calls must be awaited one at a time. A separate items method builds toolbar templates with zoom
 * buttons and a title label.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Reports
{
    #line hidden
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.TagHelpers;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using System.Threading.Tasks;
    using DevExtreme.AspNet.Mvc;
    using DevExtreme.AspNet.Mvc.Builders;
    using DevExtreme.AspNet.Mvc.Factories;


    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"cb250dfb155bb059fccf4493b747cf038faaab03", @"/Views/Reports/Scheduler.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Reports_Scheduler : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        /// <summary>
        /// Shared type attribute added to every script tag; its value is an HtmlString and is
        /// written as is, unlike the three src attributes, which hold plain strings that
        /// WriteScriptTagAsync casts to string.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_0 = new TagHelperAttribute("type", new HtmlString("text/javascript"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_1 = new TagHelperAttribute("src", "~/js/reports-view.js", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_2 = new TagHelperAttribute("src", "~/js/signalr.js", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_3 = new TagHelperAttribute("src", "~/js/WRv10SignalR.js", HtmlAttributeValueStyle.DoubleQuotes);

        private TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner serves every tag on the page; the execution context field above is
        /// overwritten per tag and is meaningful only between Begin and End.
        /// </summary>
        private TagHelperRunner __tagHelperRunner = new TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private TagHelperScopeManager __backed__tagHelperScopeManager;
        private UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;

        /// <summary>
        /// Created on first use and bound to the page's writing-scope methods, so tag helper child
        /// content is captured into its own buffer rather than straight into the page output.
        /// </summary>
        private TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }

        #pragma warning disable 1998
        /// <summary>
        /// Fills a toolbar item collection with two templated items. Each template receives a
        /// writer when rendered; PushWriter redirects the page's Write calls to it and PopWriter
        /// restores the previous writer, so the pair must stay balanced or later page output would
        /// land inside the template. The first item, placed Before and moved into the overflow menu
        /// when space runs short, holds zoom buttons calling View.SchedulerZoomIn and
        /// View.SchedulerZoomOut; the second, a title label placed After, never moves into the
        /// menu.
        /// </summary>
        private void items(CollectionFactory<ToolbarItemBuilder> items)
        {
            items.Add().Template(new RazorBlock(item => new HelperResult(async writer =>
            {
                PushWriter(writer);
                WriteLiteral("\r\n\t\t\t<div class=\"title\">\r\n\t\t\t\t\t<label> Execute </label>\r\n\t\t\t</div>\r\n\t\t\t<div id=\"toolbarDisplayDx\">\r\n\t\t\t\t");
                Write(Html.DevExtreme().Button()
				.ID("zoomInDx")
				.Type(ButtonType.Default)
				.Disabled(false)
				.Text("Zoom In")
				.Icon("plus")
				.Height("60px")
				.Width("100px")
				.OnClick(new JS("(e)=> {View.SchedulerZoomIn(e);}").Value));
                WriteLiteral("\r\n\t\t\t\t");
                Write(Html.DevExtreme().Button()
				.ID("zoomOutDx")
				.Type(ButtonType.Default)
				.Disabled(false)
				.Text("Zoom Out")
				.Icon("minus")
				.Height("60px")
				.Width("100px")
				.OnClick(new JS("(e)=> {View.SchedulerZoomOut(e);}").Value));
                WriteLiteral("\r\n\r\n\t\t\t</div>\r\n\t\t");
                PopWriter();
            }))).LocateInMenu(ToolbarItemLocateInMenuMode.Auto).Location(ToolbarItemLocation.Before);

            items.Add().Template(new RazorBlock(item => new HelperResult(async writer =>
            {
                PushWriter(writer);
                WriteLiteral("<div class=\"toolbar-label\" style=\"font-size: 22px; color: var(--color-primary); \">Scheduler</div>");
                PopWriter();
            }))).LocateInMenu(ToolbarItemLocateInMenuMode.Never).Location(ToolbarItemLocation.After);
        }

        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n\r\n\t");
            // The scripts are written in this order, so reports-view.js precedes the two SignalR
            // scripts in the page; each call passes its own unique id string for its tag helper
            // context.
            await WriteScriptTagAsync(__tagHelperAttribute_1, "cb250dfb155bb059fccf4493b747cf038faaab0311907");
            WriteLiteral("\r\n\t");
            await WriteScriptTagAsync(__tagHelperAttribute_2, "cb250dfb155bb059fccf4493b747cf038faaab0313975");
            WriteLiteral("\r\n\t");
            await WriteScriptTagAsync(__tagHelperAttribute_3, "cb250dfb155bb059fccf4493b747cf038faaab0316043");
            WriteLiteral("\r\n");
            // The key field is Id with this exact casing, unlike the ID used by the expression
            // grid, and delete requests identify an appointment by it.
            Write(Html.DevExtreme().Scheduler()
						.ID("schedulerDx")
						.DataSource(d => d.Mvc().Controller("Reports").LoadAction("GetScheduledReports")
							.LoadMethod("POST")
							.InsertAction("AddReportSchedule")
							.InsertMethod("POST")
							.DeleteAction("Delete")
							.DeleteMethod("POST")
							.Key("Id")
							.OnBeforeSend(new JS("function(s,e) {AddToken(s,e);}").Value)
							)
							.Editing(editing => {
								// Updating, resizing and dragging are off, and the data source
								// above configures no update action; turning any of them on would
								// also need an UpdateAction there.
								editing.AllowAdding(true);
								editing.AllowDeleting(true);
								editing.AllowUpdating(false);
								editing.AllowResizing(false);
								editing.AllowDragging(false);
							})
						)
        ;
            WriteLiteral("\r\n\r\n");
        }

        /// <summary>
        /// Builds one script tag: opens a scope for a script element, attaches fresh
        /// UrlResolutionTagHelper and ScriptTagHelper instances, adds type text/javascript, sets
        /// Src and AppendVersion, then runs the helpers and writes the result. sourceAttribute must
        /// hold a plain string, as the three src attributes do; passing __tagHelperAttribute_0,
        /// whose value is an HtmlString, would fail the cast. For example __tagHelperAttribute_1
        /// yields a tag for ~/js/reports-view.js resolved against the app base path with a version
        /// query appended.
        /// </summary>
        private async Task WriteScriptTagAsync(TagHelperAttribute sourceAttribute, string uniqueId)
        {
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", TagMode.StartTagAndEndTag, uniqueId, async () => { });
            __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<UrlResolutionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<ScriptTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Src is set on the helper for it to act on, and the same attribute is also added to
            // the context's attribute list for this tag.
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)sourceAttribute.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(sourceAttribute);
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When no helper replaced the content, the empty child content is rendered so the
            // element still gets a body before it is written.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End closes this tag's scope and returns the enclosing context, if any, leaving the
            // shared field ready for the next call.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
        }
        #pragma warning restore 1998

        /// <summary>
        /// Filled by dependency injection before ExecuteAsync runs; Html is the one the widget
        /// builders above depend on.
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
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
