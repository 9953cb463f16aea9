// Stand-in for DevExtreme.AspNet.Data (no registry serves it): applies a client store's load options to an
// in-memory sequence (filter, counts, sort, grouping, skip/take) and returns what the client reads.
// Fields are properties (dotted paths for nested ones) or, for dynamic rows, dictionary keys.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevExtreme.AspNet.Data;

public static class DataSourceLoader
{
    static readonly ConcurrentDictionary<(Type, string), PropertyInfo> Properties = new();
    static readonly IComparer<object> Order = Comparer<object>.Create(Compare);

    public static LoadResult Load<T>(IEnumerable<T> source, DataSourceLoadOptionsBase options)
    {
        IEnumerable<object> rows = source.Cast<object>();
        if (options.Filter is { ValueKind: JsonValueKind.Array } filter)
            rows = rows.Where(Predicate(filter));
        var list = rows.ToList();

        var result = new LoadResult();
        if (options.RequireTotalCount || options.IsCountQuery)
            result.TotalCount = list.Count;
        if (options.IsCountQuery)
            return result;

        // Rows are ordered by their group keys first, then by the sort the client asked for.
        var groups = options.Group ?? [];
        var keys = groups.Select(g => (Key: (Func<object, object>)(r => GroupKey(r, g)), g.Desc))
            .Concat((options.Sort ?? []).Select(s => (Key: (Func<object, object>)(r => Field(r, s.Selector)), s.Desc)));
        IOrderedEnumerable<object> ordered = null;
        foreach (var (key, desc) in keys)
            ordered = ordered == null
                ? (desc ? list.OrderByDescending(key, Order) : list.OrderBy(key, Order))
                : (desc ? ordered.ThenByDescending(key, Order) : ordered.ThenBy(key, Order));
        IEnumerable<object> data = ordered ?? (IEnumerable<object>)list;

        if (groups.Length > 0)
        {
            var top = Groups(data, groups, 0);
            if (options.RequireGroupCount)
                result.GroupCount = top.Count;
            data = top;
        }
        if (options.Skip > 0)
            data = data.Skip(options.Skip);
        if (options.Take > 0)
            data = data.Take(options.Take);
        result.Data = data.ToList();
        return result;
    }

    static List<object> Groups(IEnumerable<object> rows, GroupingInfo[] infos, int level)
    {
        var info = infos[level];
        return rows.GroupBy(r => GroupKey(r, info)).Select(g =>
        {
            var items = g.ToList();
            var group = new Group { Key = g.Key };
            // A collapsed group is sent with its row count instead of its rows.
            if (info.IsExpanded == false)
                group.Count = items.Count;
            else
                group.Items = level + 1 < infos.Length ? Groups(items, infos, level + 1) : items;
            return (object)group;
        }).ToList();
    }

    static object GroupKey(object row, GroupingInfo info)
    {
        var value = Field(row, info.Selector);
        if (value == null || info.GroupInterval is not { } interval)
            return value;
        if (interval.ValueKind == JsonValueKind.Number)
        {
            var size = interval.GetDouble();
            return Math.Floor(Convert.ToDouble(value, CultureInfo.InvariantCulture) / size) * size;
        }
        var date = value is DateTimeOffset offset ? offset.DateTime : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        return interval.GetString() switch
        {
            "year" => date.Year,
            "quarter" => (date.Month + 2) / 3,
            "month" => date.Month,
            "day" => date.Day,
            "dayOfWeek" => (int)date.DayOfWeek,
            "hour" => date.Hour,
            "minute" => date.Minute,
            "second" => date.Second,
            _ => value
        };
    }

    static Func<object, bool> Predicate(JsonElement filter)
    {
        if (filter[0].ValueKind == JsonValueKind.String && filter[0].GetString() == "!")
        {
            var inner = Predicate(filter[1]);
            return r => !inner(r);
        }
        if (filter[0].ValueKind == JsonValueKind.Array)
        {
            // Criteria are joined by "and" or "or"; criteria next to each other without one are joined by "and".
            var parts = filter.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Array).Select(Predicate).ToList();
            return filter.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.String && e.GetString() == "or")
                ? r => parts.Any(p => p(r))
                : r => parts.All(p => p(r));
        }
        var selector = filter[0].GetString();
        var length = filter.GetArrayLength();
        var op = length > 2 ? filter[1].GetString().ToLowerInvariant() : "=";
        var operand = filter[length - 1];
        return r => Matches(Field(r, selector), op, operand);
    }

    static bool Matches(object value, string op, JsonElement operand)
    {
        if (op is "contains" or "notcontains" or "startswith" or "endswith")
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            var part = operand.ValueKind == JsonValueKind.String ? operand.GetString() : operand.GetRawText();
            return op switch
            {
                "contains" => text.Contains(part, StringComparison.OrdinalIgnoreCase),
                "notcontains" => !text.Contains(part, StringComparison.OrdinalIgnoreCase),
                "startswith" => text.StartsWith(part, StringComparison.OrdinalIgnoreCase),
                _ => text.EndsWith(part, StringComparison.OrdinalIgnoreCase)
            };
        }
        var other = operand.ValueKind == JsonValueKind.Null ? null : ConvertLike(operand, value);
        // Null equals only null and is neither greater nor less than anything.
        if (value == null || other == null)
            return op == "=" ? value == null && other == null : op == "<>" && (value == null) != (other == null);
        var c = Compare(value, other);
        return op switch
        {
            "=" => c == 0,
            "<>" => c != 0,
            ">" => c > 0,
            ">=" => c >= 0,
            "<" => c < 0,
            "<=" => c <= 0,
            _ => false
        };
    }

    // The operand as a value of the field's type; its text when it does not convert.
    static object ConvertLike(JsonElement operand, object sample)
    {
        var text = operand.ValueKind == JsonValueKind.String ? operand.GetString() : operand.GetRawText();
        try
        {
            return sample switch
            {
                null or string => text,
                DateTime => DateTime.Parse(text, CultureInfo.InvariantCulture),
                DateTimeOffset => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture),
                Guid => Guid.Parse(text),
                TimeSpan => TimeSpan.Parse(text, CultureInfo.InvariantCulture),
                Enum => operand.ValueKind == JsonValueKind.Number
                    ? Enum.ToObject(sample.GetType(), operand.GetInt64())
                    : Enum.Parse(sample.GetType(), text, true),
                IConvertible => Convert.ChangeType(text, sample.GetType(), CultureInfo.InvariantCulture),
                _ => text
            };
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            return text;
        }
    }

    static int Compare(object a, object b)
    {
        if (a == null || b == null)
            return a == null ? (b == null ? 0 : -1) : 1;
        if (a is string x && b is string y)
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        return a.GetType() == b.GetType() && a is IComparable c
            ? c.CompareTo(b)
            : string.CompareOrdinal(a.ToString(), b.ToString());
    }

    static object Field(object row, string path)
    {
        foreach (var name in path.Split('.'))
        {
            if (row is IDictionary<string, object> values)
                row = values.TryGetValue(name, out var value) ? value : null;
            else if (row != null)
                row = Properties.GetOrAdd((row.GetType(), name), k => k.Item1.GetProperty(k.Item2,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))?.GetValue(row);
        }
        return row;
    }
}

/// <summary>The load response: rows or groups, and the counts asked for.</summary>
public class LoadResult
{
    /// <summary>
    /// The library's LoadResult also carries a summary member for total summaries; this stub's
    /// options have no summary requests, and this type has no summary member, so a response never
    /// includes summaries.
    /// </summary>
    [JsonPropertyName("data"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IEnumerable Data { get; set; }

    [JsonPropertyName("totalCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TotalCount { get; set; }

    [JsonPropertyName("groupCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? GroupCount { get; set; }
}

/// <summary>
/// The library's Group also has a summary member for group summaries; this stub has none, so a
/// group carries only its key, its items or its count.
/// </summary>
public class Group
{
    [JsonPropertyName("key")]
    public object Key { get; set; }

    /// <summary>Rows, or the groups of the next level; null when the group is collapsed.</summary>
    [JsonPropertyName("items")]
    public IEnumerable Items { get; set; }

    [JsonPropertyName("count"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Count { get; set; }
}
