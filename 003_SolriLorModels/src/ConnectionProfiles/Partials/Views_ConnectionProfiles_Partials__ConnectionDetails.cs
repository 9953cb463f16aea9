/*
 * Renders the "Connection Information" part of a connection-profile form as HTML, picking which
 * DevExtreme input controls to emit from the exact text of the model's ConnectionType.
 * ExecuteAsync first splits Model.Server into separate server, port and instance strings, then
 * writes a heading row and runs a series of if-blocks, each matching one or more connection type
 * names. Each block writes labelled text boxes, check boxes, a select box and a "Test Connection"
 * button, filled from the model. The type names tested by the top-level blocks are all different,
 * so at most one block's controls appear per render, and element IDs such as serverDx, usernameDx
 * and passwordDx can repeat across blocks without clashing on the page. When Model is null, only
 * the heading and its enclosing row are written. The Html helper used for every control is typed
 * to ConnectionProfileViewModel and, like the other injected properties, is set by the MVC
 * framework before rendering.
 */
#pragma warning disable 1591

namespace SolriLor.Models.ConnectionProfiles.Partials
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using DevExtreme.AspNet.Mvc;
    #nullable restore
#line 1 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\_ViewImports.cshtml"
using SolriLor;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\_ViewImports.cshtml"
using SolriLor.Models;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Tie this page class to the _ConnectionDetails.cshtml view and the shared _ViewImports.cshtml
    /// by path and SHA1 checksum, so Razor hosting can match the class to those source files.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"6ed2f672d4693750dbb7af81313c72764a1a443b", @"/Views/ConnectionProfiles/Partials/_ConnectionDetails.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_ConnectionProfiles_Partials__ConnectionDetails : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorvaVel.Reports.Core.Models.Connections.ConnectionProfileViewModel>
    {
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole partial into the page's output in one pass, interleaving fixed HTML
        /// from WriteLiteral with HTML-encoded control markup from Write. Nothing is awaited, so
        /// the method runs synchronously and completes before returning its task. Its output
        /// depends only on Model: which blocks run is decided by Model being non-null and by
        /// ConnectionType, and the values shown come from Model properties or from the three locals
        /// parsed below.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            WriteLiteral("\r\n");
#nullable restore
#line 2 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
  
	// These three start as null and stay null when Model is null or Server is null or empty. The
	// SQL and InterSystems text boxes then receive a null value and render empty.
	string port = null;
	string instance = null;
	string server = null;
	// The null-conditional read guards against a null Model here, so parsing is skipped rather
	// than throwing; later blocks test Model themselves.
	if(!string.IsNullOrEmpty(Model?.Server))
	{
		// The colon test runs before the backslash test, so a colon anywhere decides the path.
		// Example: "db01:1433\SALES" takes this branch and ends as server "db01", port "1433",
		// instance "SALES". A backslash before the colon, as in "db01\SALES:1433", splits into
		// "db01\SALES" and "1433", so server keeps the backslash and instance stays null.
		if(Model.Server.Contains(":"))
		{
			// StringSplitOptions.None keeps empty pieces, and only the first two pieces are read.
			// "db01:" gives server "db01" and port "". "a:b:c" gives server "a" and port "b", and
			// "c" is dropped. Element [1] always exists because the string contains a colon.
			var serverNameArray = Model.Server.Split(new string[] { ":" }, StringSplitOptions.None);
			server = serverNameArray[0];
			// Only the text after the first colon is searched for a backslash, which marks the
			// port-then-instance form.
			if(serverNameArray[1].Contains("\\"))
			{
				// Reuses the array variable for the second split. "1433\A\B" yields port "1433"
				// and instance "A", and "B" is ignored, since again only two pieces are read.
				serverNameArray = serverNameArray[1].Split(new string[] { "\\" }, StringSplitOptions.None);
				port = serverNameArray[0];
				instance = serverNameArray[1];
			}
			else
			{
				// With no backslash after the colon, the whole remainder becomes the port and
				// instance stays null. "db01:1433" gives server "db01", port "1433".
				port = serverNameArray[1];
			}
		}		
		else if(Model.Server.Contains("\\"))
		{
			// Backslash without any colon: "db01\SALES" gives server "db01" and instance "SALES",
			// and port stays null. Extra backslash segments are ignored, as in the colon case.
			var serverNameArray = Model.Server.Split(new string[] { "\\" }, StringSplitOptions.None);
			server = serverNameArray[0];
			instance = serverNameArray[1];
		}
		else
		{
			// No separator at all: the whole value is the server name, and port and instance stay
			// null.
			server = Model.Server;
		}
	}

#line default
#line hidden
#nullable disable
            // Writes the heading and opens the outer row div. It is written regardless of Model
            // and is closed by the final literal at the end of the method, so every path leaves
            // the markup balanced.
            WriteLiteral("\r\n<div class=\"row p-3\">\r\n\t<div class=\"col-12\">\r\n\t\t<h2>Connection Information</h2>\r\n\t</div>\r\n");
#nullable restore
#line 41 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
	    // Everything down to the matching brace is skipped for a null Model, so the property reads
	    // inside need no further guard.
	    if(Model != null)
	    {
			// These four type names share one server, instance, port, database, user and password
			// layout. The comparisons are exact, case-sensitive ordinal string equality, so a
			// stored value must match these names character for character, including the accented
			// "é" in "InterSystems Caché", or no fields are shown for it.
			if(Model.ConnectionType == "SQL Client" || Model.ConnectionType == "InterSystems Caché" || Model.ConnectionType == "InterSystems IRIS for Health" || Model.ConnectionType == "InterSystems IRIS")
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 45 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Shows the parsed server part, not the raw Model.Server, so one stored value is spread
       // over the server, instance and port boxes. Whatever reads these boxes back has to rejoin
       // them to rebuild the combined form.
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-3"">
			<label>Instance (not required)</label>
			");
#nullable restore
#line 48 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Instance comes only from text after a backslash in Model.Server. It is null for plain
       // names and for "host:port" values.
       Write(Html.DevExtreme().TextBox().ID("instanceDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(instance).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-3"">
			<label>Port (not required)</label>
			");
#nullable restore
#line 51 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Port comes only from text after a colon in Model.Server. It may be an empty string, as in
       // "db01:", and it is not checked to be numeric here.
       Write(Html.DevExtreme().TextBox().ID("portDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(port).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-1"">
			<label>Database</label>
			");
#nullable restore
#line 54 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Database is taken straight from the model. The null-conditional is redundant inside the
       // Model check but leaves the value unchanged.
       Write(Html.DevExtreme().TextBox().ID("databaseDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Database).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-1"">
			<label>User Name</label>
			");
#nullable restore
#line 57 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-1"">
			<label>Password</label>
			");
#nullable restore
#line 60 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // No Value is set, so a stored password is not written into the page and this box always
       // renders empty. The same holds for every password box in this method.
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 62 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
	        if(Model != null)
	        {
				// Narrows the shared layout to the three InterSystems types, which add an SSL/TLS
				// check box and their own Test Connection button. SQL Client gets its button in a
				// separate block further down instead.
				if(Model.ConnectionType == "InterSystems Caché" ||Model.ConnectionType == "InterSystems IRIS for Health" || Model.ConnectionType == "InterSystems IRIS")
				{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 66 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // The check box reflects Model.TLSSL. It is given an empty ID, unlike the named text
           // boxes.
           Write(Html.DevExtreme().CheckBox().ID("").Value(Model?.TLSSL).Text("SSL/TLS"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
            WriteLiteral("\t\t\t<div class=\"offset-4 col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 68 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // This button sets only width and caption. No click handler is attached here, and the
           // same holds for every Test Connection button in this method.
           Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
#nullable restore
#line 70 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
				}
			}
			// Only the exact "InterSystems IRIS" type reaches this block, so it gets the SSL/TLS
			// row above plus these data service fields, while Caché and IRIS for Health get only
			// the SSL/TLS row. The Model test repeats the outer guard and does not change the
			// result.
			if(Model != null && Model.ConnectionType == "InterSystems IRIS")
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div class=\"col-12 my-0\">\r\n\t\t\t\t");
#nullable restore
#line 73 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // Binds a client-side change handler given as a JavaScript string. It calls
           // View.DataServiceConnectorClick with View as "this" and passes the DevExtreme event,
           // so the hosting page must define a global View object with that function or toggling
           // the box raises a script error.
           Write(Html.DevExtreme().CheckBox().ID("useDataServiceConnectorDx").Value(Model?.UseDataServiceConnector).Text("Use Data Service Connector").OnValueChanged("function(e) {View.DataServiceConnectorClick.call(View,e);}"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
            WriteLiteral("\t\t\t<div class=\"col-6 my-2 mb-4\">\r\n\t\t\t\t<label>Data Service Connector</label>\r\n\t\t\t\t");
#nullable restore
#line 76 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // Holds the connector name from Model.DataServiceConnector. The id
           // dataServiceConnectorDx lets client script find the box, for example from the change
           // handler above.
           Write(Html.DevExtreme().TextBox().ID("dataServiceConnectorDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Value(Model?.DataServiceConnector).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
            WriteLiteral("\t\t\t<div class=\"col-6 my-2 mb-4\">\r\n\t\t\t\t<label>Data Service Value</label>\r\n\t\t\t\t");
#nullable restore
#line 79 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // The label reads "Data Service Value", while the control id and the model property use
           // the plural DataServiceValues.
           Write(Html.DevExtreme().TextBox().ID("dataServiceValuesDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Value(Model?.DataServiceValues).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
#nullable restore
#line 81 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
			}
			
			// SQL Client adds a trusted-connection check box, shifted right by offset-4, and its
			// own Test Connection button. None of the InterSystems-only blocks above apply to it.
			if(Model != null && Model.ConnectionType == "SQL Client")
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div class=\"offset-4 col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 85 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // Reflects Model.TrustedConnection. Shown only for SQL Client.
           Write(Html.DevExtreme().CheckBox().ID("trustedDx").Value(Model?.TrustedConnection).Text("Trusted Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 87 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
#nullable restore
#line 89 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
			}
		}
	    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 92 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
	    // MS Access uses the DSN property to hold the database file path typed by the user, shown
	    // in a wider col-8 box beside the Test Connection button. User name and password sit below
	    // in nested rows.
	    if(Model != null && Model.ConnectionType == "MS Access" )
	    {

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-8 my-3\">\r\n\t\t\t<label>Databae (Full path to file on Server)</label>\r\n\t\t\t");
#nullable restore
#line 95 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.DSN).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 mt-auto mb-3\">\r\n\t\t\t");
#nullable restore
#line 97 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-12\">\r\n\t\t\t<div class=\"row\">\r\n\t\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t\t<label>User Name</label>\r\n\t\t\t\t\t");
#nullable restore
#line 101 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // Reuses the usernameDx id from the SQL layout. Only one layout is written per render,
           // so the id stays unique on the page.
           Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"row\">\r\n\t\t\t\t<div class=\"col-4 my-3\">\r\n\t\t\t\t\t<label>Password</label>\r\n\t\t\t\t\t");
#nullable restore
#line 106 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</div>\r\n\t\t</div>\r\n");
#nullable restore
#line 109 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
	    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 111 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if(Model != null)
		{
			// Both ODBC types share the MS Access layout: a DSN box, a Test Connection button, and
			// user name and password rows. Only the label changes.
			if(Model.ConnectionType == "Microsoft OLE DB for ODBC" || Model.ConnectionType == "Standard ODBC")
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-8 my-3\">\r\n\t\t\t<label>DNS Name (configured on Server)</label>\r\n\t\t\t");
#nullable restore
#line 114 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Bound to Model.DSN, the same property the MS Access layout uses for its file path.
       Write(Html.DevExtreme().TextBox().ID("").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.DSN).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 mt-auto mb-3\">\r\n\t\t\t");
#nullable restore
#line 116 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-12\">\r\n\t\t\t<div class=\"row\">\r\n\t\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t\t<label>User Name</label>\r\n\t\t\t\t\t");
#nullable restore
#line 120 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"row\">\r\n\t\t\t\t<div class=\"col-4 my-3\">\r\n\t\t\t\t\t<label>Password</label>\r\n\t\t\t\t\t");
#nullable restore
#line 125 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</div>\r\n\t\t</div>\r\n");
#nullable restore
#line 128 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
			}
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 130 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if(Model != null)
		{
			// DeepSee and IRIS BI show the raw Model.Server in one full-width box. The server,
			// port and instance parsing done at the top is not used here, so a value like
			// "db01:1433" appears unchanged.
			if(Model.ConnectionType == "InterSystems DeepSee" || Model.ConnectionType == "InterSystems IRIS BI")
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-12 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 134 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>User Name</label>\r\n\t\t\t");
#nullable restore
#line 137 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>Password</label>\r\n\t\t\t");
#nullable restore
#line 140 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 142 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 144 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
			}
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 146 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		// The InterProse ACE layout shows API key, server, report name, customer id and parameter
		// name fields. It has no password box.
		if(Model != null && Model.ConnectionType == "InterProse ACE")
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-12 my-3\">\r\n\t\t\t<label>API Key</label>\r\n\t\t\t");
#nullable restore
#line 149 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // The API key is shown in plain text mode and filled from Model.APIKey, unlike the password
       // boxes, which are never filled.
       Write(Html.DevExtreme().TextBox().ID("apiKeyDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.APIKey).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-8 my-1"">
			<label>Server</label>
			");
#nullable restore
#line 152 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-1"">
			<label>Report Name</label>
			");
#nullable restore
#line 155 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Bound to Model.ReportName under the id reprotNameDx, spelled as it stands, which any
       // script reading this box must match exactly.
       Write(Html.DevExtreme().TextBox().ID("reprotNameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.ReportName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-1"">
			<label>Customer ID</label>
			");
#nullable restore
#line 158 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // The "Customer ID" label is bound to Model.ClientId, and the id is customerIdDx.
       Write(Html.DevExtreme().TextBox().ID("customerIdDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.ClientId).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-1"">
			<label>Parameter Name</label>
			");
#nullable restore
#line 161 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // The "Parameter Name" label is bound to Model.Parameters, and the id is parametersCDx.
       Write(Html.DevExtreme().TextBox().ID("parametersCDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Parameters).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 163 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 165 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 167 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		// The RevQ SaaS layout shows the raw server plus an organization name, with user name,
		// password and a Test Connection button.
		if(Model != null && Model.ConnectionType == "RevQ SaaS")
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 170 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-8 my-3\">\r\n\t\t\t<label>Organization Name</label>\r\n\t\t\t");
#nullable restore
#line 173 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Fills from Model.Organization. The box is wider, col-8, to share the first row with the
       // col-4 server box.
       Write(Html.DevExtreme().TextBox().ID("orgNameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Organization).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-1"">
			<label>User Name</label>
			");
#nullable restore
#line 176 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
		</div>
		<div class=""col-4 my-1"">
			<label>Password</label>
			");
#nullable restore
#line 179 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 181 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 183 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 185 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		// The Select Platform layout combines a DSN box, a raw server box, a product select box,
		// user name, password and a Test Connection button.
		if(Model != null && Model.ConnectionType == "Select Platform" )
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-8 my-3\">\r\n\t\t\t<label>DNS Name (configured on Server)</label>\r\n\t\t\t");
#nullable restore
#line 188 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.DSN).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 190 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 194 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // The select box offers exactly three fixed strings built inline on each render, and its
       // value comes from Model.SelectProduct. Search is turned off and the clear button allows an
       // empty choice. This box sits under a second label that also reads "Server".
       Write(Html.DevExtreme().SelectBox().ID("productsDx").DataSource(ds => ds.Array().Data(new List<string>{ "JBASE","ManageMed","TCS" })).ShowClearButton(true).SearchEnabled(false).Value(Model?.SelectProduct));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
            WriteLiteral("\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>User Name</label>\r\n\t\t\t");
#nullable restore
#line 196 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>Password</label>\r\n\t\t\t");
#nullable restore
#line 199 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 201 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 203 "E:\Working_Repos\ReportWorks\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}

#line default
#line hidden
#nullable disable
            // Closes the outer row div opened after the heading. It is written on every path,
            // including a null Model.
            WriteLiteral("</div>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These injected properties are assigned by the MVC framework when the page is activated,
        /// before ExecuteAsync runs. Their setters are private, so other code cannot replace them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        /// <summary>
        /// The strongly typed helper whose DevExtreme() extension builds every control in
        /// ExecuteAsync. Its type argument matches the page's model type.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<NorvaVel.Reports.Core.Models.Connections.ConnectionProfileViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
