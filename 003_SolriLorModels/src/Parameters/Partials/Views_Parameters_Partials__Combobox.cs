/*
 * Renders one report parameter as a labelled DevExtreme select box, followed by hidden inputs
 * named after the parameter's client id. It first picks the initial value and builds the box with
 * client handlers that call View.Parameters.CallVariableFilter. Then it takes its items either
 * from the parameter's own ValueList or, for dynamic parameters, from a POST to the Parameters
 * controller. Required parameters get their initialization handler replaced by one that also
 * attaches a required-field validator. The output order is fixed: label, box, then hidden fields
 * for the client id, order, variable filter and an empty filter-value slot.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Parameters.Partials
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using NorvaVel.Reports.Web;
#nullable restore
#line 1 "/Views/Parameters/Partials/_Combobox.cshtml"
using Microsoft.AspNetCore.Mvc.Rendering;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Views/Parameters/Partials/_Combobox.cshtml"
using NorvaVel.Reports.Core.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Views/Parameters/Partials/_Combobox.cshtml"
using DevExtreme.AspNet.Mvc;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"75cf2226b31764c968824624225eb49bbb69c32b", @"/Views/Parameters/Partials/_Combobox.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d02a189ae5aaf72878c99c526f1fd6e01e5865b6", @"/Views/_ViewImports.cshtml")]
    public class Views_Parameters_Partials__Combobox : Microsoft.AspNetCore.Mvc.Razor.RazorPage<Parameter>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 7 "/Views/Parameters/Partials/_Combobox.cshtml"
  
	// One id ties everything together: the box's element id, the quoted argument in every client
	// handler, and the prefix of the hidden field names (for example "<id>_Order").
	var elementId = Model.ClientId();

	// The initial value is Model.Value when DefaultValue is null or empty; otherwise it comes from
	// GetSingleDefaultValue.
	var valueKey = String.IsNullOrEmpty(Model.DefaultValue) ? 
										Model.Value :
										ParametersExtensions.GetSingleDefaultValue(Model, false);

	// Items are matched and shown by their "Value" field, and the list pages ten items at a time.
	// The lowercased text of VariableFilter is placed into the handler script as a bare literal,
	// not a quoted string.
	var comboBox = Html.DevExtreme<Parameter>().SelectBox()
				.ID( elementId)
				.Placeholder("Select " + Model.Name + "...")
				.ValueExpr("Value")
				.DisplayExpr("Value")
				.Disabled(!Model.Enabled)
				.DataSourceOptions(d => d.Paginate(true).PageSize(10))
				.ShowClearButton(true)
				.OnInitialized($@"(e)=> {{ View.Parameters.CallVariableFilter(e, '{elementId}', {Model.VariableFilter.ToString().ToLowerInvariant()});}}")
				.OnValueChanged($@"(e)=> {{ View.Parameters.CallVariableFilter(e, '{elementId}', {Model.VariableFilter.ToString().ToLowerInvariant()});}}")
	;


	// Static parameters bind straight to their ValueList and get the value set with it.
	if (!Model.Dynamic)
	{
		comboBox.DataSource(Model.ValueList)
		.Value(valueKey);

	}else
	{
		// Dynamic parameters POST to GetDynamicParametersData on each load. Every load parameter
		// is a client function, so the anti-forgery token, wizard parameters, report name and
		// connection profile are read when the request is made, not when the page is rendered.
		// skipFirstCall reads a hidden input whose id is built from CleanName().
		comboBox.DataSource(dsoBuilder => dsoBuilder.Mvc()
			.Controller("Parameters")
			.LoadAction("GetDynamicParametersData")
			.LoadMethod("POST")		
			.LoadParams(new { 
					__RequestVerificationToken = new JS("function() {" +
							"return  $('input[name=\"__RequestVerificationToken\"]').val();}"),
					viewParameters = new JS("function() { return JSON.stringify(View.Parameters.GetWizardParameters());}"),
					reportName = new JS("function() { return View.Parameters.GetCurrentReportName();}"),
					currentParamName = new JS($"function() {{ return '{Model.Name}';}}"),
					skipFirstCall = new JS($"function() {{ return $('#skipFirstCallFor{Model.CleanName()}').val(); }}"),
					connectionId = new JS("function() { return View.Parameters.GetCurrentConnectionProfile();}")
		}))
		.Key("Value");	


		// The value is applied only after the remote source and its "Value" key are configured.
		comboBox.Value(valueKey);
	}

	

	// Required boxes defer rendering and carry a validator.
	if (Model.Required)
	{
		comboBox.DeferRendering(true);
		// This handler repeats the CallVariableFilter call, so the filter still runs on
		// initialization next to the validator setup. The validation group is the PromptPage
		// number as text, which keeps validation per wizard page.
		comboBox.OnInitialized(@"function(e) { $(e.element).dxValidator({ " +
				$" validationGroup: '{Model.PromptPage.ToString()}', " +
				"validationRules: [{\t" +
				"type: 'required'," +
				" message: 'Value is required' }] " +
				" }); " +
				$"View.Parameters.CallVariableFilter(e, '{elementId}', {Model.VariableFilter.ToString().ToLowerInvariant()}); }}");
		// The validation message is shown at all times, not only on focus.
		comboBox.ValidationMessageMode(ValidationMessageMode.Always);
	}

	// The label is the description when present, otherwise the name with every '?' removed.
	// Example: Name "Region?", no description, Required gives "Region *".
	var labelText = string.IsNullOrEmpty(Model.Description) ? Model.Name.Replace("?", "") : Model.Description;
	var labelRequired = Model.Required ? " *" : string.Empty;
	var labelExpression = labelText + labelRequired;

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<label>");
#nullable restore
#line 63 "/Views/Parameters/Partials/_Combobox.cshtml"
   Write(labelExpression);

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\r\n");
#nullable restore
#line 64 "/Views/Parameters/Partials/_Combobox.cshtml"
Write(comboBox);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 65 "/Views/Parameters/Partials/_Combobox.cshtml"
// Each rendered combobox writes another field named "parameterClientId", so a page with several
// parameters has several of these.
Write(Html.Hidden("parameterClientId", elementId));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 66 "/Views/Parameters/Partials/_Combobox.cshtml"
Write(Html.Hidden(elementId + "_Order", Model.Order));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 67 "/Views/Parameters/Partials/_Combobox.cshtml"
Write(Html.Hidden(elementId + "_VariableFilter", Model.VariableFilter));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 68 "/Views/Parameters/Partials/_Combobox.cshtml"
// The filter-value field starts with no value.
Write(Html.Hidden(elementId + "_VariableFilterValue", null));

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Parameter> Html { get; private set; }
    }
}
#pragma warning restore 1591
