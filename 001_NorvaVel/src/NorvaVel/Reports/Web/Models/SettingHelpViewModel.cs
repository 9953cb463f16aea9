/*
 * An immutable help entry: the constructor fixes every value behind get-only properties, and only
 * Guidance and LearnMoreUrl are declared nullable.
 */
namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// The help text shown beside one configuration setting.
/// </summary>
public class SettingHelpViewModel
{
    /// <summary>
    /// No argument is checked, so a null passed for any string reaches its property as given.
    /// </summary>
    public SettingHelpViewModel(string section, string setting, string title, string summary, string details, string? guidance, string? learnMoreUrl, bool isWarning)
    {
        Section = section;
        Setting = setting;
        Title = title;
        Summary = summary;
        Details = details;
        Guidance = guidance;
        LearnMoreUrl = learnMoreUrl;
        IsWarning = isWarning;
    }

    public string Section { get; }
    public string Setting { get; }
    public string Title { get; }
    public string Summary { get; }
    public string Details { get; }
    public string? Guidance { get; }
    public string? LearnMoreUrl { get; }
    public bool IsWarning { get; }
}
