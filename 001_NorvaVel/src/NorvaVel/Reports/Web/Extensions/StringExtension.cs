/*
 * Screens text for SQL-like content. ClearSQLInjection removes what it finds and returns the
 * remaining text, while SQLInjectionDetected leaves the text unchanged and only reports. Both
 * return null or empty input, and input matching EmailRegex, untouched. Otherwise they apply the
 * pattern regex first and then search for each literal keyword, recording type, text and index,
 * which are joined into SQLInjectionModel.Message with found set to true.
 */
namespace NorvaVel.Reports.Web.Extensions;

using NorvaVel.Reports.Core;
using NorvaVel.Reports.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public static class StringExtension
{
    /// <summary>
    /// Each keyword pair has no word boundaries and greedily matches to the end of the input. For
    /// example, "a selection from t" matches from "selection" onward. SYS and EXEC match only when
    /// whitespace follows them.
    /// </summary>
    private const string sqlInjectionRegex = @"(SELECT(.|\n)*FROM(.|\n)*)|(UPDATE(.|\n)*SET(.|\n)*)|(INSERT(.|\n)*INTO(.|\n)*)|(DROP(.|\n)*TABLE(.|\n)*)|(DELETE(.|\n)*FROM(.|\n)*)|SYS\s|EXEC\s";
    /// <summary>
    /// These are matched as case-insensitive substrings anywhere in the text, so "sp_" is also
    /// found inside "wasp_x".
    /// </summary>
    private static readonly string[] sqlInjectionForbiddenKeywords =
    [
        "--",
        ";",
        "/*",
        "*/",
        "sp_"
    ];

    /// <summary>
    /// Matches a typical address of the form user@domain.tld, of letters, digits and . _ % + -
    /// only and with no "--", so that no quote, semicolon or comment passes as part of an address.
    /// </summary>
    private static readonly Regex EmailRegex = new Regex(
        @"^(?!.*--)[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$",
        RegexOptions.IgnoreCase);

    public static SQLInjectionModel ClearSQLInjection(this string value)
    {
        SQLInjectionModel injectionModel = new SQLInjectionModel();
        injectionModel.value = value;
        // Email addresses contain characters (like "-" and ".") that can appear to
        // be SQL injection keywords, so leave them alone.
        if (string.IsNullOrEmpty(injectionModel.value) || EmailRegex.IsMatch(injectionModel.value))
        {
            return injectionModel;
        }

        List<(string Type, string Match, int Index)> removed = new();

        // Because each pattern runs to the end of the input, everything from the first keyword
        // onward is removed: "name SELECT * FROM t" becomes "name ".
        injectionModel.value = Regex.Replace(
            injectionModel.value,
            sqlInjectionRegex,
            m =>
            {
                removed.Add(("pattern:", m.Value, m.Index));
                injectionModel.found = true;
                return string.Empty;
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        foreach (var value1 in sqlInjectionForbiddenKeywords)
        {
            int idx = 0;
            // Searching resumes at the same index because the removal shifts the following text
            // left. For example, "----" loses both pairs and becomes empty. Recorded indexes refer
            // to the text after earlier removals.
            while ((idx = injectionModel.value.IndexOf(value1, idx, StringComparison.InvariantCultureIgnoreCase)) >= 0)
            {
                removed.Add(("keyword", value1, idx));
                injectionModel.value = injectionModel.value.Remove(idx, value1.Length);
                injectionModel.found = true;
                idx = idx; // continue searching after removal
            }
        }

        if (removed.Count > 0)
        {
            // Each recorded match is cut to its first 40 characters followed by an ellipsis.
            var parts = removed.Select(r => $"{r.Type}:{(r.Match.Length > 40 ? r.Match[..40] + "…" : r.Match)}");
            injectionModel.Message = string.Join(", ", parts);
        }

        return injectionModel;
    }

    public static SQLInjectionModel SQLInjectionDetected(this string value)
    {
        SQLInjectionModel injectionModel = new SQLInjectionModel();
        injectionModel.value = value;
        // Email addresses contain characters (like "-" and ".") that can appear to
        // be SQL injection keywords, so leave them alone.
        if (string.IsNullOrEmpty(value))
        {
            return injectionModel;
        }
        if (EmailRegex.IsMatch(value))
        {
            return injectionModel;
        }

        // Unlike ClearSQLInjection, the keyword pass here searches the original text, so text
        // inside a pattern match can be reported a second time as a keyword.
        List<(string Type, string Match, int Index)> matches = new();

        // regex matches
        foreach (Match m in Regex.Matches(value, sqlInjectionRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            if (m.Success && m.Length > 0)
            {
                matches.Add(("pattern", m.Value, m.Index));
                injectionModel.found = true;
            }
        }

        // keyword matches
        foreach (var keyword in sqlInjectionForbiddenKeywords)
        {
            int idx = 0;
            // Indexes refer to the original string, and skipping past each hit counts occurrences
            // without overlap: "---" reports one "--" at index 0.
            while ((idx = value.IndexOf(keyword, idx, StringComparison.InvariantCultureIgnoreCase)) >= 0)
            {
                matches.Add(("keyword", keyword, idx));
                injectionModel.found = true;
                idx += keyword.Length;
            }
        }

        if (matches.Count > 0)
        {
            var parts = matches.Select(r => $"{r.Type}:{(r.Match.Length > 40 ? r.Match[..40] + "…" : r.Match)}");
            injectionModel.Message = string.Join(", ", parts);
        }

        return injectionModel;
    }
}
