/*
 * Strips or validates strings with source-generated regular expressions and pulls {{name}}
 * placeholders out of a query text. Each cleaning or validating method returns an empty string or
 * false for null or empty input before any regex runs.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace NorvaVel.Reports.Web.Extensions;

public partial class RegularExpressions
{
    /// <summary>
    /// Removes every run of characters other than ASCII letters and digits, so "Ab-1 2!" becomes
    /// "Ab12".
    /// </summary>
    public static string ClearNonAlfaNumericChars(string item)
    {
        if (string.IsNullOrEmpty(item))
        {
            return string.Empty;
        }
        var regex = AlfaNumericCharsRegex();
        return regex.Replace(item, string.Empty);
    }
    [GeneratedRegex("[^A-Za-z0-9]+")]
    private static partial Regex AlfaNumericCharsRegex();

    public static string ClearSAPGlobalIDChars(string item)
    {
        if (string.IsNullOrEmpty(item))
        {
            return string.Empty;
        }
        var regex = GetGlobalIDRegex();
        return regex.Replace(item, string.Empty);
    }
    /// <summary>
    /// Uppercase letters are removed too, so "Ab.C-1" becomes "b.-1".
    /// </summary>
    [GeneratedRegex("[^a-z0-9._-]+")]
    private static partial Regex GetGlobalIDRegex();

    public static bool IsValidOwnerId(string item)
    {
        if (string.IsNullOrEmpty(item))
        {
            return false;
        }
        var regex = GetOwnerIdRegex();
        return regex.Match(item).Success;
    }
    /// <summary>
    /// The first character must be a letter or digit: "_x" fails while "x_" passes.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex GetOwnerIdRegex();

    public static bool IsValidUsername(string item)
    {
        if (string.IsNullOrEmpty(item))
        {
            return false;
        }
        var regex = GetUsernameRegex();
        return regex.Match(item).Success;
    }
    /// <summary>
    /// Each separator must be single and followed by letters or digits, so "a.b" passes but "a..b",
    /// "a." and "1a" fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9]*(?:[._-][A-Za-z0-9]+)*$")]
    private static partial Regex GetUsernameRegex();

    public static string GetDBQueryParams(string query)
    {
        var regex = QueryParamRegex();
        var matches = regex.Matches(query);
        // Values keep their braces, and Distinct keeps first-seen order, so "{{a}} {{b}} {{a}}"
        // gives "{{a}},{{b}}"; no matches give "".
        var paramValues = matches.Select(x => x.Value).ToList();
        paramValues = paramValues.Distinct().ToList();
        var newValuesJoin = string.Join(",", paramValues.ToArray());
        return newValuesJoin;
    }
    [GeneratedRegex(@"\{\{([A-Za-z][A-Za-z0-9_]*)\}\}")]
    private static partial Regex QueryParamRegex();
}
