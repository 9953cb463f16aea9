namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// A report parameter as the parameter pages and API URLs send it; IsAPIURL marks one taken from
/// an API URL, matched by name rather than by ClientId.
/// </summary>
public class ParameterViewModel
{
    public ParameterViewModel()
    {
    }

    public ParameterViewModel(bool isAPIURL)
    {
        IsAPIURL = isAPIURL;
    }

    public string Name { get; set; }
    public string Value { get; set; }
    public string Type { get; set; }
    public string ClientType { get; set; }
    public string ClientId { get; set; }
    public string DefaultValue { get; set; }
    public int Order { get; set; }
    public int PromptPage { get; set; }
    public bool Enabled { get; set; }
    public bool EnabledByParameter { get; set; }
    public bool IsDynamicDefault { get; set; }
    public bool RestrictList { get; set; }
    public bool VariableFilter { get; set; }
    public bool IsAPIURL { get; set; }
    public bool UseQueryDefaultValueForScheduling { get; set; }
}
