// Stand-in for DevExtreme.AspNet.Data (no registry serves it): what a devextreme-aspnet-data client store asks
// for in one load request. The Mvc stand-in binds it from the request fields of the same names.
using System.Text.Json;

namespace DevExtreme.AspNet.Data;

public class DataSourceLoadOptionsBase
{
    public int Skip { get; set; }
    public int Take { get; set; }
    public bool RequireTotalCount { get; set; }
    public bool RequireGroupCount { get; set; }
    public bool IsCountQuery { get; set; }
    public SortingInfo[] Sort { get; set; }
    public GroupingInfo[] Group { get; set; }
    /// <summary>The filter array as sent: [field, op, value], criteria joined by "and"/"or", or ["!", criterion].</summary>
    public JsonElement? Filter { get; set; }
}

public class SortingInfo
{
    public string Selector { get; set; }
    public bool Desc { get; set; }
}

public class GroupingInfo : SortingInfo
{
    /// <summary>A number, or a date part: year, quarter, month, day, dayOfWeek, hour, minute, second.</summary>
    public JsonElement? GroupInterval { get; set; }
    public bool? IsExpanded { get; set; }
}
