/*
 * Builds the HTML for the Connection Information section of a connection profile form, writing a
 * different set of DevExtreme inputs depending on Model.ConnectionType. ExecuteAsync first splits
 * Model.Server into local server, port and instance strings. It then runs a chain of independent
 * if blocks, each matching one connection type or a small group by exact, case-sensitive string
 * comparison; because the matched strings differ, at most one block writes fields for any one
 * type. Several blocks reuse widget IDs such as serverDx, usernameDx and passwordDx, and only some
 * of them read the split values while the rest bind Model.Server as typed. When Model is null or
 * its type matches no block, only the heading row and the closing div are written.
 */
#pragma warning disable 1591

namespace SolriLor.Models.ConnectionProfiles.Partials
{
    #line hidden
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\source\NorvaVel-Reports\Views\_ViewImports.cshtml"
using SolriLor;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\source\NorvaVel-Reports\Views\_ViewImports.cshtml"
using SolriLor.Models;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"72807636ee22b8f4fce5d537fe1212b16395dec83089df228f3cbebaed0346b7", @"/Views/ConnectionProfiles/Partials/_ConnectionDetails.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"03d14f9e9940cb3c115e0f2e7e911c62de4fbb38d248c6037bc1de18554d02c9", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/ConnectionProfiles/Partials/_ConnectionDetails.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_ConnectionProfiles_Partials__ConnectionDetails : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorvaVel.Reports.Core.Models.Connections.ConnectionProfileViewModel>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            WriteLiteral("\r\n");
            // These three hold the pieces of Model.Server. They stay null when Server is null or
            // empty, and the text boxes that read them are then given a null value.
            string port = null;
            string instance = null;
            string server = null;
            // Asterisk appended to the User Name and Password labels when the profile is private;
            // it points at the footnote written at the end of most sections. Model?.IsPrivate is a
            // nullable value, so comparing it with true treats a null Model as not private and
            // yields an empty tag.
            string privateTag = Model?.IsPrivate == true ? "*" : string.Empty;
            string privateString = "*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpous";
            // Parsing runs only for a non-empty Server. Its results feed the InterSystems/MySQL,
            // SQL Client and InterProse ACE sections, while every other section binds Model.Server
            // directly.
            if(!string.IsNullOrEmpty(Model?.Server))
            {
                // InterProse ACE keeps Server whole. Every other type goes through
                // host/port/instance splitting, and so does a null ConnectionType, because null is
                // not equal to the literal. The comparison is ordinal and case-sensitive, so
                // "interprose ace" would also be split.
                if(Model.ConnectionType != "InterProse ACE")//Default = TCP:
                {
                    // A colon marks host:port, optionally followed by a backslash and an instance
                    // name, as in "db01:1972\INST".
                    if(Model.Server.Contains(":"))//TCP:
                    {
                        // Split keeps empty entries and yields one more piece than there are
                        // colons, but only the first two pieces are read. So "a:b:c" gives server
                        // "a" and port "b". A trailing colon, as in "db01:", leaves port as an
                        // empty string rather than null.
                        var split = Model.Server.Split(new string[] { ":" }, StringSplitOptions.None);
                        server = split[0];
                        // Trace for "db01:1972\INST": the first split gives "db01" and
                        // "1972\INST". The second piece contains a backslash, so it is split again
                        // into port "1972" and instance "INST".
                        if (split[1].Contains("\\"))//Instance
                        {
                            // Reuses split, so from here split[0] is the port and split[1] the
                            // instance. Any further backslash-separated pieces are ignored.
                            split = split[1].Split(new string[] { "\\" }, StringSplitOptions.None);
                            port = split[0];
                            instance = split[1];
                        }
                        else
                        {
                            // No instance part: "db01:1433" gives server "db01" and port "1433",
                            // and instance stays null.
                            port = split[1];
                        }
                    }
                    else if (Model.Server.Contains("\\"))
                    {
                        // No colon but a backslash: "db01\INST" gives server "db01" and instance
                        // "INST", and port stays null. A leading backslash would make server an
                        // empty string.
                        var split = Model.Server.Split(new string[] { "\\" }, StringSplitOptions.None);
                        server = split[0];
                        instance = split[1];
                    }
                    else
                    {
                        // Plain host name with neither separator, so the whole value becomes
                        // server and port and instance stay null.
                        server = Model.Server;
                    }
                }
                else
                {
                    // For InterProse ACE the value is used as typed, so any colons or backslashes
                    // remain in the Server box of that section.
                    server = Model.Server;
                }
            }
            
#line default
#line hidden
#nullable disable
            // Opens the row that wraps every section below. The final write at the end of the
            // method closes it, whether or not any section matched.
            WriteLiteral(@"
<div class=""row p-3"">
	<div class=""col-12"">
		<h2>Connection Information</h2>
	</div>
");
#nullable restore
#line 45 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // First section: InterSystems Caché, InterSystems IRIS for Health, InterSystems IRIS and
     // MySQL share one layout with separate Server, Instance and Port boxes.
     if (Model != null)
	{
		if (Model.ConnectionType == "InterSystems Caché" || Model.ConnectionType == "InterSystems IRIS for Health" || Model.ConnectionType == "InterSystems IRIS" || Model.ConnectionType == "MySQL")
		{

#line default
#line hidden
#nullable disable
            // Each field is a col-4 cell, so the 12-column grid holds three per line. Server,
            // Instance and Port fill the first line; Database, User Name and Password the second;
            // the SSL/TLS checkbox plus an offset button the third.
            WriteLiteral("\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 49 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Shows only the host part from the parse above. For "db01:1972\INST" this box reads
       // "db01", and 1972 and INST go to the next two boxes.
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Instance (not required)</label>\r\n\t\t\t");
#nullable restore
#line 52 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Instance box shows the part after the backslash, or nothing when Server had no backslash.
       Write(Html.DevExtreme().TextBox().ID("instanceDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(instance).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Port (not required)</label>\r\n\t\t\t");
#nullable restore
#line 55 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Port box shows the text between the colon and any backslash. It is null for "db01\INST"
       // or "db01", and an empty string for "db01:".
       Write(Html.DevExtreme().TextBox().ID("portDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(port).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>Database</label>\r\n\t\t\t");
#nullable restore
#line 58 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Database and user name come straight from the model without any parsing.
       Write(Html.DevExtreme().TextBox().ID("databaseDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Database).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 60 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             // Html.Raw writes the label without HTML encoding. The text is a fixed word plus the
             // optional asterisk, so a private profile reads "User Name*".
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 61 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 63 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 64 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // The password box is given no value, so a stored password is never put back into the page
       // and the user retypes it on each render. Every password box in the sections below follows
       // the same rule.
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 66 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
         // This repeats checks that are already true inside the enclosing block, so each of the
         // four types always gets the SSL/TLS checkbox and the Test Connection button.
         if (Model != null)
		{
			if (Model.ConnectionType == "InterSystems Caché" || Model.ConnectionType == "InterSystems IRIS for Health" || Model.ConnectionType == "InterSystems IRIS" || Model.ConnectionType == "MySQL")
			{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 69 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // Initial checked state comes from Model.TLSSL.
           Write(Html.DevExtreme().CheckBox().ID("").Value(Model?.TLSSL).Text("SSL/TLS"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
#nullable restore
#line 71 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div class=\"offset-4 col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 72 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // After the 4-column checkbox, offset-4 skips four more columns, so the button fills
           // the last four of the twelve.
           Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
#nullable restore
#line 74 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
			}
		}
		if (Model.ConnectionType == "SQL Client")
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 77 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().CheckBox().ID("encryptedDx").Value(Model?.Encrypted).Text("Encrypt"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 79 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().CheckBox().ID("trustedDx").Value(Model?.TrustedConnection).Text("Trusted Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 81 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 83 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().CheckBox().ID("trustservercertificateDx").Value(Model?.TrustServerCertificate).Text("Trust Server Certificate"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
#nullable restore
#line 85 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
		// Private profiles get a footnote explaining the asterisk on the credential labels. Every
		// section ends this way except InterProse ACE, which has no user name or password fields.
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            // Fixed footnote text that matches the asterisk privateTag adds to the labels.
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 90 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
		}
	}

#line default
#line hidden
#nullable disable
#nullable restore
#line 92 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // SQL Client layout: the port is folded back into the Server box, while the instance keeps
     // its own box and there is no Port box.
     if (Model != null && Model.ConnectionType == "SQL Client")
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 95 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Rejoins host and port. "db01:1433\SQLEXPRESS" shows "db01:1433" here and "SQLEXPRESS"
       // under Instance. "db01\SQLEXPRESS" shows just "db01" because port is null. "db01:" also
       // shows just "db01", since IsNullOrEmpty catches the empty port.
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(string.IsNullOrEmpty(port) ? server : server + ":" + port).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Instance (not required)</label>\r\n\t\t\t");
#nullable restore
#line 98 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Instance shows the part after the backslash, or nothing.
       Write(Html.DevExtreme().TextBox().ID("instanceDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(instance).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            // Grid for this type: Server, Instance and Database fill the first line; User Name,
            // Password and the Test Connection button the second; the three checkboxes the third.
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Database</label>\r\n\t\t\t");
#nullable restore
#line 101 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("databaseDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Database).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 103 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 104 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 106 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 107 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 109 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 111 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		// Already true inside this block, so SQL Client always gets the Encrypt, Trusted
		// Connection and Trust Server Certificate checkboxes after the button.
		if (Model != null && Model.ConnectionType == "SQL Client")
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 113 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // Each checkbox takes its initial state from the matching model flag: Encrypted,
           // TrustedConnection, TrustServerCertificate.
           Write(Html.DevExtreme().CheckBox().ID("encryptedDx").Value(Model?.Encrypted).Text("Encrypt"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 115 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           Write(Html.DevExtreme().CheckBox().ID("trustedDx").Value(Model?.TrustedConnection).Text("Trusted Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
#nullable restore
#line 117 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t<div class=\"col-3 my-1\">\r\n\t\t\t\t");
#nullable restore
#line 118 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
           // This cell is col-3, so the third line of checkboxes spans 4+4+3 = 11 columns.
           Write(Html.DevExtreme().CheckBox().ID("trustservercertificateDx").Value(Model?.TrustServerCertificate).Text("Trust Server Certificate"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t</div>\r\n");
#nullable restore
#line 120 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
		// Private footnote for SQL Client, written after the checkboxes.
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 125 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
	}

#line default
#line hidden
#nullable disable
#nullable restore
#line 127 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // Rocket U2: credentials come first, then the raw Server and Database, a Platform drop-down
     // and the Test Connection button.
     if (Model != null && Model.ConnectionType == "Rocket U2")
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>");
#nullable restore
#line 130 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             // The credentials open this layout, the reverse of the InterSystems/MySQL section
             // where they follow the server fields.
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 131 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>");
#nullable restore
#line 133 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 134 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 137 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Binds Model.Server as typed; the parsed host, port and instance are not used, so
       // "db01:1972" appears unchanged.
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>Database</label>\r\n\t\t\t");
#nullable restore
#line 140 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("databaseDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Database).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t<label>Platform</label>\r\n\t\t\t");
#nullable restore
#line 143 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Drop-down over a fixed three-entry list with search disabled and a clear button. Its
       // initial selection is Model.SelectProduct. This list differs from the one in the Select
       // Platform section, so a value in one list may be absent from the other.
       Write(Html.DevExtreme().SelectBox().ID("productsDx").DataSource(ds =>
						{
							var data = new[] { "ManageMed", "RPCS", "TCS" };
							return ds.Array().Data(data);
						})
						.ShowClearButton(true)
						.SearchEnabled(false)
						.Value(Model?.SelectProduct));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 mt-auto my-1\">\r\n\t\t\t");
#nullable restore
#line 151 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 153 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 158 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 160 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     if (Model != null)
	{
		// Both ODBC types show a DSN box in place of any server field. The label reads "DNS Name"
		// while the bound property is Model.DSN.
		if (Model.ConnectionType == "Microsoft OLE DB for ODBC" || Model.ConnectionType == "Standard ODBC")
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-8 my-3\">\r\n\t\t\t<label>DNS Name (configured on Server)</label>\r\n\t\t\t");
#nullable restore
#line 164 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // The Server value is not shown for these two types; only the DSN, credentials and button
       // are written.
       Write(Html.DevExtreme().TextBox().ID("").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.DSN).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 mt-auto mb-3\">\r\n\t\t\t");
#nullable restore
#line 166 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            // Credentials sit in a nested full-width block with one row each, so the User Name and
            // Password boxes stack vertically instead of sharing a line.
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-12\">\r\n\t\t\t<div class=\"row\">\r\n\t\t\t\t<div class=\"col-4 my-1\">\r\n\t\t\t\t<label>");
#nullable restore
#line 170 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
                 Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t\t\t");
#nullable restore
#line 171 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
               Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</div>\r\n\t\t\t<div class=\"row\">\r\n\t\t\t\t<div class=\"col-4 my-3\">\r\n\t\t\t\t<label>");
#nullable restore
#line 175 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
                 Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t\t\t");
#nullable restore
#line 176 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
               Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t\t\t</div>\r\n\t\t\t</div>\r\n\t\t</div>\r\n");
#nullable restore
#line 179 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		// Private footnote for the ODBC types, after the nested credential rows.
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 184 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
		}
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 186 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // Snowflake: User Name, Password, raw Server, Database and the Test Connection button, in
     // that order, all in col-4 cells.
     if (Model != null && Model.ConnectionType == "Snowflake")
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>");
#nullable restore
#line 189 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 190 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>");
#nullable restore
#line 192 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 193 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 196 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Raw Model.Server, not the parsed parts.
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>Database</label>\r\n\t\t\t");
#nullable restore
#line 199 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("databaseDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Database).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 mt-auto my-1\">\r\n\t\t\t");
#nullable restore
#line 201 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 203 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 208 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
	}


#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 211 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // Oracle has no Database, Instance or Port box; it asks only for credentials and a server
     // value.
     if (Model != null && Model.ConnectionType == "Oracle")
	{
		

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>");
#nullable restore
#line 214 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 215 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>");
#nullable restore
#line 217 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 218 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-12 my-12\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 221 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // The server value goes into a multi-line text area 120 pixels high instead of a
       // single-line box, bound to Model.Server as typed.
       Write(Html.DevExtreme().TextArea().ID("serverDx").Height(120).Placeholder("").Value(Model?.Server));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"p-2 col-4 mt-auto my-1 offset-8\">\r\n\t\t\t");
#nullable restore
#line 223 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // offset-8 with col-4 places the button in the last four columns of its line.
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 225 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 230 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 232 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
	 if (Model != null)
	{
		// DeepSee and IRIS BI share a layout: a full-width raw Server box, then User Name,
		// Password and the button on one line.
		if (Model.ConnectionType == "InterSystems DeepSee" || Model.ConnectionType == "InterSystems IRIS BI")
		{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-12 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 236 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Raw Model.Server across all twelve columns.
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 238 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 239 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 241 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 242 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 244 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 246 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 251 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
		}
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 253 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // Datasent writes the same field set and layout as the DeepSee/IRIS BI section.
     if (Model != null && Model.ConnectionType == "Datasent")
	{
		

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-12 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 256 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Raw Model.Server, not the parsed parts.
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 258 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 259 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 261 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 262 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 264 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 266 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 271 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 273 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // InterProse ACE is the only section without credential fields and without the private
     // footnote. It collects an API key, server, report name, customer ID and parameter name.
     if (Model != null && Model.ConnectionType == "InterProse ACE")
	{
		

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-12 my-3\">\r\n\t\t\t<label>API Key</label>\r\n\t\t\t");
#nullable restore
#line 276 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Password mode masks the key on screen. Unlike the password boxes, this box is prefilled
       // from Model.APIKey.
       Write(Html.DevExtreme().TextBox().ID("apiKeyDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").Value(Model?.APIKey).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-8 my-1\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 279 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Uses the parsed server variable, which for this type holds Model.Server unchanged because
       // of the earlier branch, so it shows the value exactly as stored.
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>Report Name</label>\r\n\t\t\t");
#nullable restore
#line 282 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Report Name is bound to Model.ReportName.
       Write(Html.DevExtreme().TextBox().ID("reprotNameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.ReportName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>Customer ID</label>\r\n\t\t\t");
#nullable restore
#line 285 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Customer ID is bound to Model.ClientId.
       Write(Html.DevExtreme().TextBox().ID("customerIdDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.ClientId).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>Parameter Name</label>\r\n\t\t\t");
#nullable restore
#line 288 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Parameter Name is bound to Model.Parameters.
       Write(Html.DevExtreme().TextBox().ID("parametersCDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Parameters).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 290 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 292 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 294 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // RevQ SaaS puts a col-4 raw Server box beside a col-8 Organization Name box on the first
     // line, then the credentials and button.
     if (Model != null && Model.ConnectionType == "RevQ SaaS")
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 297 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-8 my-3\">\r\n\t\t\t<label>Organization Name</label>\r\n\t\t\t");
#nullable restore
#line 300 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Organization Name is bound to Model.Organization.
       Write(Html.DevExtreme().TextBox().ID("orgNameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Organization).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 302 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 303 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 305 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 306 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 308 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 310 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 315 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
	}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 317 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
     // Select Platform combines the DSN box, a raw Server box and a Platform drop-down with
     // credentials and the button.
     if (Model != null && Model.ConnectionType == "Select Platform")
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t<div class=\"col-8 my-3\">\r\n\t\t\t<label>DNS Name (configured on Server)</label>\r\n\t\t\t");
#nullable restore
#line 320 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Bound to Model.DSN, as in the ODBC section.
       Write(Html.DevExtreme().TextBox().ID("").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.DSN).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-3\">\r\n\t\t\t<label>Server</label>\r\n\t\t\t");
#nullable restore
#line 322 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("serverDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.Server).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t<label>Platform</label>\r\n\t\t\t");
#nullable restore
#line 325 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       // Same drop-down as the Rocket U2 section but with its own fixed three-entry list, again
       // preselecting Model.SelectProduct.
       Write(Html.DevExtreme().SelectBox().ID("productsDx").DataSource(ds =>
						{
							var data = new[] { "JBASE", "ManageMed", "TCS"  };
							return ds.Array().Data(data);
						})
						.ShowClearButton(true)
						.SearchEnabled(false)
						.Value(Model?.SelectProduct));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 333 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"

#line default
#line hidden
#nullable disable
            // Grid trace: DSN (8) plus Server (4) fill the first line, Platform, User Name and
            // Password (4 each) the second, and the button wraps to a third.
            WriteLiteral("\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 334 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("User Name" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 335 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("usernameDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Text).Placeholder("").Value(Model?.UserName).ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-1\">\r\n\t\t\t<label>");
#nullable restore
#line 337 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
             Write(Html.Raw("Password" + privateTag));

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n\t\t\t");
#nullable restore
#line 338 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().TextBox().ID("passwordDx").Mode(DevExtreme.AspNet.Mvc.TextBoxMode.Password).Placeholder("").ShowClearButton(true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n\t\t<div class=\"col-4 my-4\">\r\n\t\t\t");
#nullable restore
#line 340 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
       Write(Html.DevExtreme().Button().ID("").Width("100%").Text("Test Connection"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\t\t</div>\r\n");
#nullable restore
#line 342 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		if (Model?.IsPrivate == true)
		{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"			<div class=""col-12 my-3"">
				<span>*) Connection is Private, User Name and Password will not be saved - they are only used for test connection purpose.</span>
			</div>
");
#nullable restore
#line 347 "C:\source\NorvaVel-Reports\Views\ConnectionProfiles\Partials\_ConnectionDetails.cshtml"
		}
	}

#line default
#line hidden
#nullable disable
            // Closes the row opened before the sections; it is written for every model, including
            // null.
            WriteLiteral("</div>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are set by the framework before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Typed HTML helper through which every DevExtreme widget here is built, via the
        /// Html.DevExtreme() entry point.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<NorvaVel.Reports.Core.Models.Connections.ConnectionProfileViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
