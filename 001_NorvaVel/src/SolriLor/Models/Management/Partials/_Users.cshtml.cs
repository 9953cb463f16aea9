/*
 * Renders a user management panel: a static search row, then a DevExtreme data grid of
 * UserViewModel rows that loads from the Management controller's GetUsers action and is set up to
 * insert through AddUser and update through UpdateUser, all by POST. Every grid and drop-down
 * request first passes through the client function AddToken. The grid's popup form holds plain
 * text fields and three drop-down boxes. Each drop-down hosts a list or inner grid whose selected
 * keys are copied into the drop-down's value on every change. Choosing roles also calls
 * View.EnableConnectionProfilesInRole on the connection profile box, which starts disabled, and an
 * insert request reads that box's inner grid by id to send the chosen profiles.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Management.Partials
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Options;
    using NorvaVel.Reports.Core.Models.Options;
    using DevExtreme.AspNet.Mvc;
    
    #pragma warning restore 1591

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"1f803a8357c18d097745ae6f3e6c930476b6728b9bb01244bce3733fbc31bed2", @"/Views/Management/Partials/_Users.cshtml")]
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Management/Partials/_Users.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Management_Partials__Users : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the output in a fixed order: the search row markup, then the grid widget, then a
        /// trailing line break. Nothing at this level is awaited, so the async-without-await
        /// warning is suppressed around the method.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
// The search row is static markup. The input and its clear button carry the ids wrUserSearch and
// wrUserSearchClear, and the clear button starts with the hidden attribute.
WriteLiteral("<div class=\"wr-user-search-row\">\r\n\t<label class=\"wr-report-search wr-user-search\" for=\"wrUserSearch\">\r\n\t\t<i class=\"dx-icon-search\" aria-hidden=\"true\"></i>\r\n\t\t<input id=\"wrUserSearch\" type=\"search\"\r\n\t\t\t   placeholder=\"Search users by login, email, or online status\"\r\n\t\t\t   autocomplete=\"off\" />\r\n\t\t<button type=\"button\" id=\"wrUserSearchClear\" aria-label=\"Clear user search\" hidden>\r\n\t\t\t<i class=\"dx-icon-close\" aria-hidden=\"true\"></i>\r\n\t\t</button>\r\n\t</label>\r\n</div>\r\n\r\n");
// Rows are keyed by CurrentId. In OnBeforeSend, s is the operation name, and only when it is
// 'insert' does the request data gain newDefineFieldsIds and selectedConnectionProfiles. The
// profiles are read from 'publisherConnProfilesGridDx1a', the grid inside the connection profile
// drop-down below, so renaming that id breaks inserts.
Write(Html.DevExtreme().DataGrid<NorvaVel.Reports.Core.Models.UserViewModel>()
        .ID("userGridDx")
        .ElementAttr("class", "wide-card")
        .DataSource(d => d.Mvc()
            .Controller("Management")
            .LoadAction("GetUsers")
            .LoadMethod("POST")
            .Key("CurrentId")
            .InsertAction("AddUser")
            .InsertMethod("POST")
            .UpdateAction("UpdateUser")
            .UpdateMethod("POST")
            .OnBeforeSend("function(s,e) {AddToken(s,e); if(s === 'insert') {e.data.newDefineFieldsIds = View.GetNewUserDefinedFields();e.data.selectedConnectionProfiles = View.GetNewUserPublisherRoleConnectionProfiles('publisherConnProfilesGridDx1a'); }}"))
        .Editing(editing =>
			{editing.Mode(GridEditMode.Popup);
            // All three built-in edit switches are off, so the grid shows no add, edit or delete
            // buttons of its own. The popup form below still defines the create-user layout.
            editing.AllowDeleting(false);
            editing.AllowUpdating(false);
            editing.AllowAdding(false);

            editing.Popup(p =>
            {
                p.Title("Create user");
                p.ShowTitle(true);
                p.Width(700);
                p.Height(480);
                // With both My and At set to center and Of set to window, the popup's centre is
                // placed on the window's centre whatever the page is scrolled to.
                p.Position(pos =>
                {
                    pos.My(HorizontalAlignment.Center, VerticalAlignment.Center);
                    pos.At(HorizontalAlignment.Center, VerticalAlignment.Center);
                    pos.Of(new JS("window"));
                });
            });

            editing.Form(f =>
            {
				f.Items(i =>
				{
				// Five fields in two columns fill row by row: Name and Email, then Password and
				// RePassword, and Role alone on the third row.
				i.AddGroup().ColCount(2).ColSpan(2).Items(gi =>
				{
					gi.AddSimpleFor(m => m.Name).IsRequired(true)
					.Editor(ed => ed.TextBox().Mode(TextBoxMode.Text).InputAttr("autocomplete", "off"));

					gi.AddSimpleFor(m => m.Email).IsRequired(true)
					.Editor(ed => ed.TextBox().Mode(TextBoxMode.Email).InputAttr("autocomplete", "off"));

					// The new-password autocomplete hint keeps browsers from filling a saved
					// password into both password fields.
					gi.AddSimpleFor(m => m.Password).IsRequired(true)
					.Editor(ed => ed.TextBox().Mode(TextBoxMode.Password).InputAttr("autocomplete", "new-password"));

					gi.AddSimpleFor(m => m.RePassword).Label(l => l.Text("Confirm Password")).IsRequired(true)
				    .Editor(ed => ed.TextBox().Mode(TextBoxMode.Password).InputAttr("autocomplete", "new-password"));

					// Roles load in Raw mode, so the full list comes back in one POST and is
					// searched on the client. Items are keyed by Id and shown by Value, which must
					// match the list's KeyExpr and DisplayExpr below.
					gi.AddSimpleFor(m => m.Role).IsRequired(true)
						.Editor(ed => 
						ed.DropDownBox()
                        .ID("roleDropDownBoxDx1a")
						.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetRoles")
                            .Key("Id").LoadMode(DataSourceLoadMode.Raw).LoadMethod("POST")
						    .OnBeforeSend("function(s,e) {AddToken(s,e);}"))
						.ContentTemplate(new RazorBlock(item => new HelperResult(async writer =>
							{
								// PushWriter redirects the template's writes into the helper's
								// writer. It must be matched by the PopWriter at the end, or later
								// output would go to the wrong writer.
								PushWriter(writer);
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t<div class=\"checked-combo-box-content\">\r\n\t\t\t\t\t\t\t\t\t");
								// In template script, component is the hosting drop-down box. The
								// list reuses its data source and starts from its current value.
								// On each selection change the keys become the drop-down's value,
								// and then the connection profile box 'publisherConnProfilesDx1a'
								// is passed to View.EnableConnectionProfilesInRole.
								Write(Html.DevExtreme().List()
										.ID("userRolesListDx1a")
										.Height(150)
										.DataSource(new JS("component.getDataSource()"))
										.SelectedItemKeys(new JS("component.option(\"value\")"))
										.PageLoadMode(ListPageLoadMode.ScrollBottom)
										.ShowSelectionControls(true)
										.SelectionMode(ListSelectionMode.Multiple)
										.SearchEnabled(true)
										.SearchMode(CollectionSearchMode.Contains)
										.SearchExpr("Value")
										.DisplayExpr("Value")
										.KeyExpr("Id")
										.ItemTemplate("<%- Value %>")
										.ScrollByContent(true)
										.ScrollingEnabled(true)
										.ShowScrollbar(ShowScrollbarMode.Always)
										.UseNativeScrolling(true)
										.OnSelectionChanged("(e) => { var keys = e.component.option('selectedItemKeys'); component.option('value', keys); View.EnableConnectionProfilesInRole(e.component,'publisherConnProfilesDx1a');}"));
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t\t<div class=\"checked-combo-box-footer\">\r\n\t\t\t\t\t\t\t\t\t\t");
								// Selection is already written back on every change, so OK only
								// closes the drop-down.
								Write(Html.DevExtreme().Button()
											.Text("OK")
											.Type(ButtonType.Success)
											.Width("100%")
											.OnClick("function() { component.close(); }"));
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t\t</div>\r\n\t\t\t\t\t\t\t\t</div>\r\n\t\t\t\t\t\t\t\t");
								PopWriter();
							})))
						.ShowClearButton(true)
						.ValueExpr("Id")
						.DisplayExpr("Value")
						.Placeholder("Select Role...")
					); 
				});
					// A one-column group spanning both columns gives the defined fields grid the
					// full popup width.
					i.AddGroup().ColCount(1).ColSpan(2).Items(gi =>
				{							
					gi.AddSimpleFor(m => m.SelectedDefineFieldsIds)
						.Label(l => l.Text("Defined Fields"))
						.IsRequired(false)
						.Editor(ed => 
						ed.DropDownBox()
                        .ID("userDefinedFieldsDx1a")
						.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetDefinedFields")
                            .Key("Id")
                            .LoadMode(DataSourceLoadMode.Raw)
                            .LoadMethod("POST")
						    .OnBeforeSend("function(s,e) {AddToken(s,e); }"))
						.ContentTemplate(new RazorBlock(item => new HelperResult(async writer =>
							{
								PushWriter(writer);
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t<div class=\"checked-combo-box-content\">\r\n\t\t\t\t\t\t\t\t\t");
								// The inner grid shares the drop-down's data source, and its page
								// size of 1000 keeps a long field list on one page.
								Write(Html.DevExtreme().DataGrid()
										.ID("userDefinedFieldsGridDx1a")
										.DataSource(new JS("component.getDataSource()"))
									    .Columns(columns =>
										{
											columns.Add().DataField("Name").Width("25%").AllowEditing(false);
											columns.Add().DataField("QueryIdentifier").Width("25%").AllowEditing(false);
											// The Id column is captioned Value and draws a text
											// box whose element id is 'dfAddValueDx' followed by
											// the row's Id. A row with Id 7 gets dfAddValueDx7, so
											// each entered value can be found by field id.
											columns.Add().DataField("Id").AllowFiltering(false).Caption("Value").Width("30%").AllowEditing(true)
                                                .CellTemplate(new JS("function(e,i) { e.append($('<div>').dxTextBox({elementAttr: {id: 'dfAddValueDx' +i.value}, placeholder: 'Enter value...'}));}"));
										}) 
										.HoverStateEnabled(true)
										.Paging(p => p.PageSize(1000))
										.FilterRow(a => a.Visible(true))
										.Height(550)
										.Selection(s => {s.Mode(SelectionMode.Multiple);})
										.SelectedRowKeys(new JS("component.option(\"value\")"))
                                        .OnSelectionChanged("(e) => { var keys = e.component.option('selectedRowKeys'); component.option('value', keys); }"));
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t\t<div class=\"checked-combo-box-footer\">\r\n\t\t\t\t\t\t\t\t\t\t");
								Write(Html.DevExtreme().Button()
											.Text("OK")
											.Type(ButtonType.Success)
											.Width("100%")
											.OnClick("function() { component.close(); }"));
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t\t</div>\r\n\t\t\t\t\t\t\t\t</div>\r\n\t\t\t\t\t\t\t\t");
								PopWriter();
							})))
						.ShowClearButton(true)
						.ValueExpr("Id")
						.DisplayExpr("Name")
						.Placeholder("Select user defined fields...")
					); 
				});
				i.AddGroup().ColCount(1).ColSpan(2).Items(gi =>
				{							
					// This box starts disabled and is keyed by ConnectionProfileId. Its value is
					// the list of selected profile ids copied from the inner grid.
					gi.AddSimpleFor(m => m.SelectedConnectionProfiles)
						.Label(l => l.Text("Publisher Connection Profiles"))
						.IsRequired(false)
						.Editor(ed => 
						ed.DropDownBox()
							.ID("publisherConnProfilesDx1a")
							.Disabled(true)
							.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetConnectionProfileInRole")
                            .Key("ConnectionProfileId")
                            .LoadMode(DataSourceLoadMode.Raw)
                            .LoadMethod("POST")
						    .OnBeforeSend("function(s,e) {AddToken(s,e); }"))
						.ContentTemplate(new RazorBlock(item => new HelperResult(async writer =>
							{
								PushWriter(writer);
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t<div class=\"checked-combo-box-content\">\r\n\t\t\t\t\t\t\t\t\t");
								Write(Html.DevExtreme().DataGrid()
										.ID("publisherConnProfilesGridDx1a")
										.DataSource(new JS("component.getDataSource()"))
									    .Columns(columns =>
										{
											columns.Add().DataField("ProfileName").Caption("Profile Name").Width("25%").AllowEditing(false);
											// The id column is hidden but still defined, so the
											// key stays in the row data while only ProfileName is
											// shown.
											columns.Add().DataField("ConnectionProfileId").AllowEditing(false).Visible(false);
										}) 
										.HoverStateEnabled(true)
										.Paging(p => p.PageSize(1000))
										.FilterRow(c => c.Visible(true))
										.Height(350)
										.Selection(s => s.Mode(SelectionMode.Multiple))
										.SelectedRowKeys(new JS("component.option(\"value\")"))
                                        .OnSelectionChanged("(e) => { var keys = e.component.option('selectedRowKeys'); component.option('value', keys); }"));
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t\t<div class=\"checked-combo-box-footer\">\r\n\t\t\t\t\t\t\t\t\t\t");
								Write(Html.DevExtreme().Button()
											.Text("OK")
											.Type(ButtonType.Success)
											.Width("100%")
											.OnClick("function() { component.close(); }"));
								WriteLiteral("\r\n\t\t\t\t\t\t\t\t\t</div>\r\n\t\t\t\t\t\t\t\t</div>\r\n\t\t\t\t\t\t\t\t");
								PopWriter();
							})))
						.ShowClearButton(true)
						.ValueExpr("ConnectionProfileId")
						.DisplayExpr("ProfileName")
						.Placeholder("Select publisher connection profiles...")
					); 
				});
				});
            });
        })
        .ShowBorders(false)
        .FilterRow(f => f.Visible(false))
        .FocusedRowEnabled(true)
		.FocusedRowIndex(-1)
		.Width("100%")
        .ColumnAutoWidth(true)
        .ColumnHidingEnabled(false)
        .Columns(columns =>
        {
			// CurrentId is the grid's key but is neither shown nor matched by search.
			columns.AddFor(m => m.CurrentId).Visible(false).AllowSearch(false);
            // The login cell's contents come from View.RenderUserPresenceCell rather than the
            // plain Name text.
            columns.AddFor(m => m.Name)
				.Caption("User Login")
                .CellTemplate(new JS("function(container, options) { View.RenderUserPresenceCell(container, options); }"));
			columns.AddFor(m => m.Email);
			// Role and the fields after it are kept as hidden columns so their values stay in the
			// grid's column set without being displayed.
			columns.AddFor(m => m.Role).Visible(false).AllowSearch(false).Caption("Roles");
			columns.AddFor(m => m.Password).Visible(false).AllowSearch(false);
			columns.AddFor(m => m.RePassword).Visible(false).AllowSearch(false);
			columns.AddFor(m => m.SelectedDefineFieldsIds).Visible(false).AllowSearch(false);
			columns.AddFor(m => m.IsOnline).Visible(false).AllowSearch(false);
			// PresenceStatus is the only hidden column left searchable, which lets the grid's
			// search match a user's status even though no column shows it.
			columns.AddFor(m => m.PresenceStatus).Visible(false).AllowSearch(true);
			columns.AddFor(m => m.LastActivityUtc).Visible(false).AllowSearch(false);
			columns.AddFor(m => m.PresenceTrackingStartedUtc).Visible(false).AllowSearch(false);
			columns.AddFor(m => m.PresenceEnabled).Visible(false).AllowSearch(false);
			columns.AddFor(m => m.IsEmailActivated).Visible(false).AllowSearch(false);
        })
        .FilterPanel(f => f.Visible(false))
        .HeaderFilter(f => f.Visible(true))
        .Scrolling(s => s.Mode(GridScrollingMode.Infinite).RowRenderingMode(GridRowRenderingMode.Virtual))
        .Paging(p => p.PageSize(20))
        .Pager(p => p.Visible(false))
        .RowAlternationEnabled(true)
    );
// A trailing line break ends the partial's output.
WriteLiteral("\r\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.Extensions.Options.IOptions<NorvaVel.Reports.Core.Models.Options.AuthenticationOptions> authOptions { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Every widget above is built from Html.DevExtreme(), so this helper must be set before
        /// ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
