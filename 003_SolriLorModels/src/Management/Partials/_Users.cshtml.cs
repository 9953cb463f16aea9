/*
 * Renders a users-management panel: a toolbar whose buttons depend on the authentication flags in
 * the injected options, then a DevExtreme data grid of users bound to the Management controller.
 * ExecuteAsync writes the toolbar, a line break, then the grid, all into the page output in that
 * order. Both parts read authOptions, which the Razor runtime injects before ExecuteAsync runs.
 * Grid loads, inserts and updates go out as POST requests whose before-send hook calls the
 * client-side AddToken. Button IDs and row-button handlers are hooks for client-side View
 * functions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Mvc.Factories;
using NorvaVel.Reports.Core.Models;
using DevExtreme.AspNet.Mvc.Builders;
using NorvaVel.Reports.Core.Models.Dashboards;
using System.Linq;
using NorvaVel.Reports.Database.Constants;

#line 1 "/Views/Management/Partials/_Users.cshtml"
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.Options;

#line default
#line hidden
#nullable disable
namespace SolriLor.Models.Management.Partials
{
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"a054c1da2d3b8a716ecb990ee991a328f5b346b1", @"/Views/Management/Partials/_Users.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Management_Partials__Users : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds both widgets with fluent DevExtreme builders and writes their markup. Nothing is
        /// awaited, so the async method completes synchronously, which is why warning 1998 is
        /// disabled around it.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #line 10 "/Views/Management/Partials/_Users.cshtml"
Write((Html.DevExtreme().Toolbar()
				.Width("100%")
				.Items(items =>
				{
					// The three auth checks are independent ifs, not else-ifs, so every flag that
					// is true adds its own buttons, in the order LDAP, Okta, Default.
					if (authOptions.Value.IsLDAP)
					{
						items.Add()
							.Widget(w => w.Button()
								.ID("addDomainUserDx")
								.Icon("plus")
								.Text("Add Domain Users"))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
							.Location(ToolbarItemLocation.Before);
						items.Add()
							.Widget(w => w.Button()
								.ID("refreshUserDx")
								.Icon("refresh")
								.Text("Refresh"))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
							.Location(ToolbarItemLocation.Before);
						items.Add()
							.Widget(w => w.Button()
								.ID("inviteUserDx")
								.Text("Invite Domain Users")
								.Icon("message"))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
							.Location(ToolbarItemLocation.Before);
					}
					// Okta mode adds only a sync button; no add, refresh or invite buttons come
					// from this branch.
					if (authOptions.Value.IsOkta)
					{
						items.Add()
							.Widget(w => w.Button()
								.ID("syncUserDx")
								.Icon("refresh")
								.Text("Sync Users with Okta"))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
							.Location(ToolbarItemLocation.Before);
					}
					// Default mode adds Add, Refresh and Invite; the MFA reset button depends on
					// this branch too.
					if (authOptions.Value.IsDefault)
					{
						items.Add()
							.Widget(w => w.Button()
								.ID("addUserDx")
								.Icon("plus")
								.Text("Add"))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
							.Location(ToolbarItemLocation.Before);
						items.Add()
							.Widget(w => w.Button()
								.ID("refreshUserDx")
								.Icon("refresh")
								.Text("Refresh"))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
							.Location(ToolbarItemLocation.Before);
						items.Add()
							.Widget(w => w.Button()
								.ID("inviteUserDx")
								.Text("Invite")
								.Icon("message"))
							.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
							.Location(ToolbarItemLocation.Before);
						// Nested inside the Default branch, so MFAEnabled on its own adds nothing
						// unless IsDefault is also true.
						if (authOptions.Value.MFAEnabled)
						{
							items.Add()
								.Widget(w => w.Button()
									.ID("resetMFADx")
									.Text("Reset User MFA")
									.Icon("deleterow"))
								.LocateInMenu(ToolbarItemLocateInMenuMode.Auto)
								.Location(ToolbarItemLocation.Before);
						}
						
					}
					// The "Users" title is added whatever the auth flags are, placed in the centre
					// and never moved into the overflow menu.
					items.Add()
                    .Template(new RazorBlock(item => new HelperResult(async writer =>
                    {
                        // Redirects WriteLiteral to the template's writer so the label markup ends
                        // up inside the toolbar item rather than the page body; PopWriter restores
                        // the page writer afterwards.
                        PushWriter(writer);
                        WriteLiteral("<div class=\"toolbar-label\"><strong style=\"font-size:16px\">Users</strong></div>");
                        PopWriter();
                    })))
                    .LocateInMenu(ToolbarItemLocateInMenuMode.Never)
                    .Location(ToolbarItemLocation.Center);
				})
				));

#line default
#line hidden
#nullable disable

        // Separates the toolbar markup from the grid markup.
        WriteLiteral("\r\n");

            #line 82 "/Views/Management/Partials/_Users.cshtml"
// Rows are keyed by CurrentId, which identifies the record sent to UpdateUser. On an insert, the
// before-send hook adds newDefineFieldsIds from View.GetNewUserDefinedFields to the request data.
// Pages hold 4 rows, and the page-size selector is hidden, so users cannot switch to 8 or 12.
Write((Html.DevExtreme().DataGrid<UserViewModel>()
				.ID("userGridDx")
				.ElementAttr("class", "dx-card wide-card")
				.DataSource(d => d.Mvc()
					.Controller("Management")
					.LoadAction("GetUsers")
					.LoadMethod("POST")
					.Key("CurrentId")
					.InsertAction("AddUser")
					.InsertMethod("POST")
					.UpdateAction("UpdateUser")
					.UpdateMethod("POST")
					.OnBeforeSend(@"function(s,e) {AddToken(s,e); if(s === 'insert') {e.data.newDefineFieldsIds = View.GetNewUserDefinedFields(); } console.log(s);console.log(e);}")
				)
				.Editing(editing =>
				{
					editing.Mode(GridEditMode.Popup);
					// Built-in delete and add are off, so the grid itself only edits existing
					// rows; deletion runs through the row Delete button's handler instead.
					editing.AllowDeleting(false);
					editing.AllowUpdating(true);
					editing.AllowAdding(false);
				// The popup title is fixed to "Create user" no matter which edit opens it.
				editing.Popup(p =>
					{
						p.Title("Create user")
									.ShowTitle(true)
									.Width(700)
									.Height(400)
									.Position(pos =>
									{
										// Pins the popup's top centre to the window's top centre,
										// so it opens at the top of the viewport rather than the
										// middle.
										pos.My(HorizontalAlignment.Center, VerticalAlignment.Top)
												.At(HorizontalAlignment.Center, VerticalAlignment.Top)
												.Of(new JS("window"));
									});
					 })
					.Form(f => f.Items(i =>
										{
											// Two-column group holding the required account
											// fields.
											i.AddGroup().ColCount(2).ColSpan(2).Items(gi =>
											{
												gi.AddSimpleFor(m => m.Name)
													.IsRequired(true)
													.Editor(ed => ed.TextBox().Mode(TextBoxMode.Text).InputAttr("autocomplete", "off"));
												gi.AddSimpleFor(m => m.Email)
													.IsRequired(true)
													.Editor(ed => ed.TextBox().Mode(TextBoxMode.Email).InputAttr("autocomplete", "off"));
												// Both password fields use new-password autocomplete
												// so browsers do not autofill a saved password into
												// them.
												gi.AddSimpleFor(m => m.Password)
													.IsRequired(true)
													.Editor(ed => ed.TextBox().Mode(TextBoxMode.Password).InputAttr("autocomplete", "new-password"));
												gi.AddSimpleFor(m => m.RePassword)
													.IsRequired(true)
													.Editor(ed => ed.TextBox().Mode(TextBoxMode.Password).InputAttr("autocomplete", "new-password"));
												// The role editor is a drop-down box hosting a list.
												// Raw load mode fetches the whole role set in one
												// POST, and ValueExpr "Value" matches the list's
												// KeyExpr, so the box value is the selected role
												// Value strings.
												gi.AddSimpleFor(m => m.Role)
													.IsRequired(true)
													.Editor(ed => ed.DropDownBox().ID("roleDropDownBoxDx1a")
														.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetRoles")
															.Key("Id")
															.LoadMode(DataSourceLoadMode.Raw)
															.LoadMethod("POST")
															.OnBeforeSend(@"function(s,e) {AddToken(s,e);}"))
														.ContentTemplate(new RazorBlock(item => new HelperResult(async writer =>
														{
															PushWriter(writer);
															WriteLiteral("\r\n\t\t\t\t\t\t\t\t\t");
															// In this template, component is the enclosing
															// drop-down box. The list shares its data source and
															// takes its initial selection from the box value;
															// each selection change writes selectedItemKeys back
															// as the new value.
															Write(Html.DevExtreme().List()
																.ID("userRolesListDx1a")
																.Height(200)
																.DataSource(new DevExtreme.AspNet.Mvc.JS("component.getDataSource()"))
																.SelectedItemKeys(new DevExtreme.AspNet.Mvc.JS("component.option(\"value\")"))
																.PageLoadMode(ListPageLoadMode.ScrollBottom)
																.ShowSelectionControls(true)
																.SelectionMode(ListSelectionMode.All)
																.SearchEnabled(true)
																.SearchMode(CollectionSearchMode.Contains)
																.SearchExpr("Value")
																.DisplayExpr("Value")
																.KeyExpr("Value")
																.ItemTemplate(@"<%- Value %>")
																.ScrollByContent(true)
																.ScrollingEnabled(true)
																.ShowScrollbar(ShowScrollbarMode.Always)
																.UseNativeScrolling(true)
																.OnSelectionChanged(@"(e) => { var keys = e.component.option('selectedItemKeys'); component.option('value', keys); }")
															);
															WriteLiteral("\r\n\t\t\t\t\t\t\t\t");
															PopWriter();
														})))
														.ShowClearButton(true)
														.ValueExpr("Value")
														.DisplayExpr("Value")
														.Placeholder("Select Role...")
													);
											});
											// One-column group spanning both form columns, used
											// for the wider defined-fields grid.
											i.AddGroup().ColCount(1).ColSpan(2).Items(gi =>
											{
												// Optional field: the form can be saved with no
												// defined fields selected.
												gi.AddSimpleFor(m => m.SelectedDefineFieldsIds)
													.Label(l => l.Text("Define Fields"))
													.IsRequired(false)
													.Editor(ed => ed.DropDownBox().ID("userDefinedFieldsDx1a")
														.DataSource(ds => ds.Mvc().Controller("Management").LoadAction("GetDefinedFields")
															.Key("Id")
															.LoadMode(DataSourceLoadMode.Raw)
															.LoadMethod("POST")
															.OnBeforeSend(@"function(s,e) {AddToken(s,e); }"))
														.ContentTemplate(new RazorBlock(item => new HelperResult(async writer =>
														{
															PushWriter(writer);
															WriteLiteral("\r\n\t\t\t\t\t\t\t\t\t");
															// The inner grid reuses the drop-down's data source,
															// keyed by Id. Multiple selection writes the
															// selected Ids back into the drop-down value, which
															// displays each one by Name.
															Write(Html.DevExtreme().DataGrid()
																.ID("userDefinedFieldsGridDx1a")
																.DataSource(new DevExtreme.AspNet.Mvc.JS("component.getDataSource()"))
																.Columns(
																	columns =>
																	{
																		columns.Add()
																			.DataField("Name")
																			.Width("25%")
																			.AllowEditing(false);
																		columns.Add()
																			.DataField("QueryIdentifier")
																			.Width("25%")
																			.AllowEditing(false);
																		// The "Value" column is bound to Id but renders a
																		// text box whose element id is 'dfAddValueDx' plus
																		// the row Id; for example, Id 7 gives dfAddValueDx7.
																		// Text typed there is not written into the row data
																		// by this grid.
																		columns.Add()
																			.DataField("Id")
																			.Caption("Value")
																			.Width("30%")
																			.AllowEditing(true)
																			.CellTemplate(new DevExtreme.AspNet.Mvc.JS("function(e,i) { e.append($('<div>').dxTextBox({elementAttr: {id: 'dfAddValueDx' +i.value}, placeholder: 'Enter value...'}));}"));
																	})
																.HoverStateEnabled(true)
																.Paging(p => p.PageSize(1000))
																.FilterRow(f => f.Visible(true))
																.Height(600)
																.Selection(s => s.Mode(SelectionMode.Multiple))
																.SelectedRowKeys(new DevExtreme.AspNet.Mvc.JS("component.option(\"value\")"))
																.OnSelectionChanged(@"(e) => { var keys = e.component.option('selectedRowKeys'); component.option('value', keys); }")
															);
															WriteLiteral("\r\n\t\t\t\t\t\t\t\t");
															PopWriter();
														})))
														.ShowClearButton(true)
														.ValueExpr("Id")
														.DisplayExpr("Name")
														.Placeholder("Select user defined fields...")
													);
											});
										}));
				})
				.ShowBorders(false)
				.FilterRow(f => f.Visible(true))
				.FocusedRowEnabled(true)
				.FocusedRowIndex(-1)
				.Width("100%")
				.ColumnAutoWidth(true)
				.ColumnHidingEnabled(false)
				.Columns(columns =>
				{
					// CurrentId, Password, RePassword, Role and SelectedDefineFieldsIds are hidden
					// columns. This keeps them in the row model for the popup form without showing
					// them in the table.
					columns.AddFor(m => m.CurrentId).Visible(false);
					columns.AddFor(m => m.Name).Caption("User Login");
					columns.AddFor(m => m.Email);
					// Role holds the editable role keys; the table shows RolesStr instead.
					columns.AddFor(m => m.Role).Visible(false).Caption("Roles");
					columns.AddFor(m => m.RolesStr).Caption("User role").Width("240px");
					columns.AddFor(m => m.IsActive).Caption("Activated?").Width("90px");
					columns.AddFor(m => m.Password).Visible(false);
                    columns.AddFor(m => m.RePassword).Visible(false);
                    columns.AddFor(m => m.SelectedDefineFieldsIds).Visible(false);
					columns
						.Add()
						.Type(GridCommandColumnType.Buttons)
						.Width(110)
						.Buttons(b =>
						{
							// Every row gets Edit and Delete buttons. Each handler passes the
							// click event to a View function, and Delete calls
							// CheckUserReportScheduler rather than the grid's own delete.
							b.Add().Hint("Edit user").Icon("edit").OnClick(@"function(e) {View.UserUpdate(e);}");
                            if (authOptions.Value.IsDefault)
                            {
                                // Password change is offered only in Default mode.
                                b.Add().Hint("Password Change").Icon("startswith").OnClick(@"function(e) {View.UserPasswordChange(e);}");
                            }
                            b.Add().Hint("Delete").Icon("trash").OnClick("function(e) {View.CheckUserReportScheduler(e);}");
						})
					;
				})
				.FilterPanel(f => f.Visible(false))
				.HeaderFilter(f => f.Visible(true))
				.Paging(p => p
					.PageSize(4)
				)
		.Pager(p => p
			.ShowPageSizeSelector(false)
			.AllowedPageSizes(new[] { 4,8,12 })
			.ShowInfo(true)
				)));

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// Read through .Value at each flag check during rendering; the page depends on these
        /// options being registered in the container.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IOptions<AuthenticationOptions> authOptions { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Typed over dynamic because the page has no model; used to start each DevExtreme builder
        /// through Html.DevExtreme().
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
