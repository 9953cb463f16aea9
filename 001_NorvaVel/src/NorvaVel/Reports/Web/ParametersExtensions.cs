/*
 * Moves report parameters between their stored form, the view model and text for a query.
 * UpdateParametersValues loads a report's parameters in Order, copies submitted values onto them
 * through UpdateValue, and then GetDynamicValues builds each QueryValue. Matching a submitted
 * value depends on ClientId, which joins the cleaned name, cleaned type and Order, so a submitted
 * item must carry that same string. The default-value helpers split a stored DefaultValue string
 * and remove the ObjectIdentifier from it.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;

using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaVel.Reports.Web;

public static class ParametersExtensions
{
    /// <summary>
    /// Removes every "?", "_" and space, so a Name of "Start Date?" becomes "StartDate".
    /// </summary>
    public static string CleanName(this Parameter obj)
    {
        return obj.Name.Replace("?", "").Replace("_", "").Replace(" ", "").Trim().Trim();
    }
    /// <summary>
    /// Name "Start Date", Type "Date Time Picker" and Order 2 give "StartDate_DateTimePicker_2".
    /// The cleaning removes underscores from name and type, so the two underscores here are the
    /// only separators between those parts.
    /// </summary>
    public static string ClientId(this Parameter obj)
    {
        return $"{obj.CleanName()}_{obj.CleanType()}_{obj.Order}";
    }
    public static string CleanType(this Parameter obj)
    {
        return obj.Type.Replace("?", "").Replace("_", "").Replace(" ", "").Trim();
    }
    /// <summary>
    /// Uses the same cleaning as the Parameter overload, so ClientType on the view model matches
    /// the type part of ClientId.
    /// </summary>
    public static string CleanType(this ParameterViewModel obj)
    {
        return obj.Type.Replace("?", "").Replace("_", "").Replace(" ", "").Trim();
    }
    /// <summary>
    /// Returns null when there is no default, and otherwise a list of defaults with the identifier
    /// removed.
    /// </summary>
    public static List<string>? GetDefaultValues(this Parameter obj)
    {
        if (obj == null || string.IsNullOrEmpty(obj.DefaultValue))
        {
            return null; // no default value
        }

        // if there is an ObjectIdentifier and the value contains no separator the obj.DefaultValue is a single value
        if (!string.IsNullOrEmpty(obj.ObjectIdentifier) && !obj.DefaultValue.Contains(","))
        {
            // With identifier "'" and default "'x'", this returns ["x"].
            return new List<string> { obj.DefaultValue.Replace(obj.ObjectIdentifier, string.Empty) };
        }

        // When an identifier is set, the separator is identifier-comma-identifier, so with "'" the
        // default "'a','b'" splits on "','".
        var separaterValue = string.IsNullOrEmpty(obj.ObjectIdentifier) ? "," : $"{obj.ObjectIdentifier},{obj.ObjectIdentifier}";
        // That example gives "'a" and "b'". Empty pieces are dropped, and the loop below strips
        // the leftover identifiers to give "a" and "b".
        var defaultValueList = obj.DefaultValue.Split(separaterValue, StringSplitOptions.RemoveEmptyEntries).ToList();

        var updatedDefaultList = new List<string>();
        foreach (var item in defaultValueList)
        {
            var defaultValue = item;
            if (!string.IsNullOrEmpty(obj.ObjectIdentifier))
            {
                defaultValue = defaultValue.Replace(obj.ObjectIdentifier, string.Empty);
            }
            updatedDefaultList.Add(defaultValue);
        }
        return updatedDefaultList;
    }

    /// <summary>
    /// When dynamic is true, the stored DefaultValue is returned as it is, before any null or empty
    /// check.
    /// </summary>
    public static string? GetSingleDefaultValue(this Parameter obj, bool dynamic = false)
    {
        if (dynamic == true)
        {
            return obj.DefaultValue;
        }
        if (obj == null || string.IsNullOrEmpty(obj.DefaultValue))
        {
            return null; // no default value
        }

        // should be a single default value then
        if (!string.IsNullOrEmpty(obj.ObjectIdentifier))
        {
            // Dynamic default values are already fully formed with identifiers and may
            // contain multiple identifiers (e.g. UNION queries), so don't strip them.
            if (obj.DynamicDefaultValue)
            {
                return obj.DefaultValue;
            }
            // Removes every occurrence of the identifier, not only the outer ones.
            return obj.DefaultValue.Replace(obj.ObjectIdentifier, string.Empty);
        }
        return obj.DefaultValue;
    }

    /// <summary>
    /// ClientType gets the cleaned type, while Type keeps the raw text.
    /// </summary>
    public static ParameterViewModel ConvertToViewModel(this Parameter item)
    {
        var param = new ParameterViewModel()
        {
            Name = item.Name,
            Value = item.Value,
            Enabled = item.Enabled,
            EnabledByParameter = item.EnabledByParameter,
            VariableFilter = item.VariableFilter,
            Type = item.Type,
            Order = item.Order,
            PromptPage = item.PromptPage,
            ClientType = item.CleanType(),
            IsDynamicDefault = item.DynamicDefaultValue,
            UseQueryDefaultValueForScheduling = item.UseQueryDefaultValueForScheduling,
            RestrictList = item.RestrictList
        };
        return param;
    }

    /// <summary>
    /// A null or empty array leaves Value unchanged. The loop goes through every item, so when
    /// several items match, the last one wins.
    /// </summary>
    public static void UpdateValue(this Parameter source, ParameterViewModel[] newValues, bool isAPIURL = false)
    {
        if (newValues != null && newValues.Any())
        {
            foreach (var item in newValues)
            {
                // Normal form posts match on the exact ClientId, which is case-sensitive.
                if (!isAPIURL && source.ClientId().Equals(item.ClientId))
                {
                    // The submitted value passes through ClearSQLInjection, and only its value
                    // member is stored.
                    var cleanValue = item.Value.ClearSQLInjection();
                    source.Value = cleanValue.value;
                    continue;
                }
                else if (isAPIURL && source.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // API calls match on Name ignoring case, because an API caller does not have
                    // the ClientId.
                    var cleanValue = item.Value.ClearSQLInjection();
                    source.Value = cleanValue.value;
                }
            }
        }
    }

    /// <summary>
    /// True as soon as one item has a non-empty Description. An empty list gives false.
    /// </summary>
    public static bool HasDescription(this IEnumerable<ParameterValue> list)
    {
        if (list.Any())
        {
            foreach (var item in list)
            {
                if (!string.IsNullOrEmpty(item.Description))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static List<Parameter>? UpdateParametersValues(this IParametersService parametersService, string reportName, ParameterViewModel[] viewParameters)
    {
        // Blocks on the async service call and sorts by Order, so ClientId and the later steps see
        // parameters in report order.
        var paramtersValues = parametersService.GetParameters(reportName, "").GetAwaiter().GetResult().ToList().OrderBy(p => p.Order).ToList();
        // API matching is used only when every submitted item is flagged IsAPIURL. A mixed set
        // falls back to ClientId matching.
        bool isAPIURL = viewParameters != null && viewParameters.All(item => item.IsAPIURL);
        if (paramtersValues != null && paramtersValues.Any() && viewParameters != null && viewParameters.Any())
        {
            foreach (var param in paramtersValues)
            {
                param.UpdateValue(viewParameters, isAPIURL);
                // QueryValue is rebuilt from the new Value. A parameter with an empty Value gets
                // null here.
                param.QueryValue = GetDynamicValues(param);
            }
        }

        return paramtersValues;
    }

    /// <summary>
    /// Changes the items in place and returns the same sequence. It fills QueryValue from
    /// DefaultQueryValue only where no value was built and a DefaultValue exists.
    /// </summary>
    public static IEnumerable<Parameter> UpdateParametersDefaultQueryValues(IEnumerable<Parameter> paramtersValues)
    {
        foreach (var item in paramtersValues)
        {
            if (item.QueryValue == null && item.DefaultValue != null)
            {
                item.QueryValue = item.DefaultQueryValue;
            }
        }
        return paramtersValues;
    }

    public static string? GetDynamicValues(this Parameter param)
    {
        if (string.IsNullOrEmpty(param.Value))
        {
            return null;
        }

        // Only String and DateTime values are wrapped in the identifier. Other data types are
        // written bare.
        var identifier = param.DataType == "String" || param.DataType == "DateTime" ? param.ObjectIdentifier : "";
        string? paramQueryValue = null;
        // A quote inside a value is doubled, so the value stays inside its quotes in the query text.
        var value = string.IsNullOrEmpty(identifier) ? param.Value : param.Value.Replace(identifier, identifier + identifier);

        // Any Type not listed below returns null.
        switch (param.Type)
        {
            case "Value":
            case "Date Time Picker":
            case "Combobox":
                // With identifier "'" and Value "O'Brien", the result is 'O''Brien'.
                paramQueryValue = identifier + value + identifier;
                break;
            // Values are separated by "|,|". The Value "a|,|b" gives ('a','b') with identifier "'"
            // and (a,b) without one.
            case "IN":
                if (string.IsNullOrWhiteSpace(identifier))
                {
                    var valueArray = value.Split("|,|", StringSplitOptions.RemoveEmptyEntries).ToList();
                    var valueList = string.Empty;
                    for (int i = 0; i < valueArray.Count; i++)
                    {
                        // A comma goes after every element except the last.
                        var last = i + 1 < valueArray.Count ? "," : "";
                        valueList += identifier + valueArray[i] + identifier + last;
                    }
                    // If every piece is empty, the result is "()".
                    paramQueryValue = "(" + valueList + ")";
                    break;

                }
                var valueArrayIds = value.Split("|,|", StringSplitOptions.RemoveEmptyEntries).ToList();
                var valueListIds = string.Empty;
                for (var i = 0; i < valueArrayIds.Count; i++)
                {
                    var last = i + 1 < valueArrayIds.Count ? "," : "";
                    valueListIds += identifier + valueArrayIds[i] + identifier + last;
                }
                paramQueryValue = "(" + valueListIds + ")";
                break;
            // Builds the same list as "IN" but without the parentheses, so "a|,|b" becomes
            // 'a','b'.
            case "IN No Parenthesis":
                if (string.IsNullOrWhiteSpace(identifier))
                {
                    var valueArray = value.Split("|,|", StringSplitOptions.RemoveEmptyEntries).ToList();
                    var valueList = string.Empty;
                    for (int i = 0; i < valueArray.Count; i++)
                    {
                        var last = i + 1 < valueArray.Count ? "," : "";
                        valueList += identifier + valueArray[i] + identifier + last;
                    }
                    paramQueryValue = valueList ?? "";
                    break;

                }
                var valueArrayIdsNotPar = value.Split("|,|", StringSplitOptions.RemoveEmptyEntries).ToList();
                var valueListIdsNotPar = string.Empty;
                for (var i = 0; i < valueArrayIdsNotPar.Count; i++)
                {
                    var last = i + 1 < valueArrayIdsNotPar.Count ? "," : "";
                    valueListIdsNotPar += identifier + valueArrayIdsNotPar[i] + identifier + last;
                }
                paramQueryValue = valueListIdsNotPar ?? "";
                break;
            default:
                break;
        }

        // Null for an unhandled Type or an empty Value. Otherwise this is text ready to be placed
        // into a query.
        return paramQueryValue;
    }
}
