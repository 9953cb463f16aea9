/*
 * Rewrites a report query by putting a resolved value in place of each parameter that has query
 * overrides enabled. For each such parameter, it first checks whether a controlling parameter
 * named in the override settings already holds the configured value. If it does, the parameter's
 * current QueryValue is kept. Otherwise the value comes from UpdateParametersForOverride and has
 * its first matching reserved word expanded. For dynamic overrides, that text is then run as a
 * query, and the first cell of the result becomes the value, formatted by data type.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorvaVel.Reports.Core.Models.Views;
using Microsoft.AspNetCore.Identity;
using System.Net.Http.Headers;
using System.Linq.Dynamic.Core;

namespace NorvaVel.Reports.Services
{
    public partial class ViewService : IView
    {
        /// <summary>
        /// Returns the query text after all replacements. Parameters are handled in list order, so
        /// each Replace works on text that earlier parameters have already changed.
        /// </summary>
        public string ProcessQueryOverrides(ViewInfo report, string query, string conName)
        {
            try
            {
                foreach (Parameter parameter in report.Parameters)
                {
                    if (parameter.QueryOverride_Enabled == true)
                    {
                        bool valueProcessed = false;
                        if (parameter.QueryOverride_ParameterOverride != "")
                        {
                            for (int i = 0; i <= report.Parameters.Count - 1; i++)
                            {
                                // Names are compared with every "?" removed, so "?Region" matches
                                // "Region". The loop stops at the first parameter whose name
                                // matches, whether or not its value fits.
                                if (report.Parameters[i].Name.Replace("?", "") == parameter.QueryOverride_ParameterOverride.Replace("?", ""))
                                {
                                    // The controlling parameter's QueryValue has its
                                    // ObjectIdentifier stripped before the comparison. For
                                    // example, if the identifier is ' then 'EU' becomes EU. Both
                                    // this parameter and the controlling one must already have a
                                    // non-null QueryValue.
                                    if (parameter.QueryValue == null || report.Parameters[i].QueryValue == null || report.Parameters[i].QueryValue.Replace(report.Parameters[i].ObjectIdentifier, "") != parameter.QueryOverride_ParameterOverrideValue)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // Marking the value processed skips any recomputation, but
                                        // the existing QueryValue is still copied to Value and
                                        // substituted into the query below.
                                        valueProcessed = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (valueProcessed == false)
                        {
                            if (parameter.QueryOverride_Dynamic == true)
                            {
                                try
                                {
                                    //Try to send query to get value
                                    parameter.QueryValue = UpdateParametersForOverride(report, parameter.QueryOverride_Value, conName);

                                    // The base address is built from the current request's scheme
                                    // and host. If no HttpContext exists, the null-conditional
                                    // parts yield just "://".
                                    ReservedWords reservedWords = new ReservedWords($"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}", conName, null);

                                    if (parameter.QueryValue != null)
                                    {
                                        // Patterns are tried in list order as case-insensitive
                                        // regexes. Only the first pattern that matches is
                                        // expanded, and later patterns are never tried.
                                        for (int j = 0; j <= reservedWords.ReservedWordsList.Count - 1; j++)
                                        {
                                            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(parameter.QueryValue, reservedWords.ReservedWordsList[j], System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                            if (m.Success)
                                            {
                                                //Replaces any Non Range reserved words. 
                                                parameter.QueryValue = ReservedWords.NonRangeReservedWords(reservedWords.ReservedWordsList[j], m.Value, new Parameter(), parameter.QueryValue, false, "", "", null, null);
                                                break;
                                            }
                                        }
                                    }

                                    DataTable result = new DataTable();

                                    LoggingExtension.LogApplication(logger, ("ViewService | " + ("Sending dynamic Override Query: " + (parameter.QueryValue + "."))), "Executions", "Info", currentUserId, 0, null);
                                    // The expanded override text is executed on the same
                                    // connection as the report. Only the first column of the first
                                    // row is used.
                                    result = queryService.SendQuery(conName, parameter.QueryValue, false, null);

                                    if (result.Rows.Count > 0)
                                    {
                                        // A "String" value is wrapped in ObjectIdentifier. A
                                        // "DateTime" value is cast, formatted with DateFormat and
                                        // wrapped. "None" and any other type use the raw ToString
                                        // text unwrapped.
                                        switch (parameter.DataType)
                                        {
                                            case "None":
                                                parameter.QueryValue = result.Rows[0].ItemArray[0].ToString();
                                                break;
                                            case "String":
                                                parameter.QueryValue = parameter.ObjectIdentifier + result.Rows[0].ItemArray[0].ToString() + parameter.ObjectIdentifier;
                                                break;
                                            case "DateTime":
                                                // If the cell is not a DateTime, the cast throws,
                                                // and the catch below sets the value to empty.
                                                System.DateTime d = (System.DateTime)result.Rows[0].ItemArray[0];
                                                parameter.QueryValue = parameter.ObjectIdentifier + d.ToString(parameter.DateFormat) + parameter.ObjectIdentifier;
                                                break;
                                            default:
                                                parameter.QueryValue = result.Rows[0].ItemArray[0].ToString();
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // An empty result gives an empty value, so the parameter
                                        // name is simply removed from the query text.
                                        parameter.QueryValue = "";
                                    }
                                }
                                catch (Exception ex01)
                                {
                                    // Any failure in the dynamic step is logged as a warning and
                                    // empties this parameter's value. The loop then continues with
                                    // the next parameter instead of falling through to the outer
                                    // catch.
                                    LoggingExtension.LogApplication(logger, ("ViewService | " + ("Error during dynamic Override Query: " + (ex01.Message + "."))), "Executions", "Warning", currentUserId, 0, null);
                                    parameter.QueryValue = "";
                                }
                            }
                            else
                            {
                                // For a static override, the resolved text is used as the value
                                // itself and is never executed.
                                parameter.QueryValue = UpdateParametersForOverride(report, parameter.QueryOverride_Value, conName);

                                ReservedWords reservedWords = new ReservedWords($"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}", conName, null);

                                if (parameter.QueryValue != null)
                                {
                                    for (int j = 0; j <= reservedWords.ReservedWordsList.Count - 1; j++)
                                    {
                                        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(parameter.QueryValue, reservedWords.ReservedWordsList[j], System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                        if (m.Success)
                                        {
                                            //Replaces any Non Range reserved words. 
                                            parameter.QueryValue = ReservedWords.NonRangeReservedWords(reservedWords.ReservedWordsList[j], m.Value, new Parameter(), parameter.QueryValue, false, "", "", null, null);
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        parameter.Value = parameter.QueryValue;
                        // String.Replace is ordinal and replaces every occurrence of the name. A
                        // null QueryValue removes those occurrences.
                        query = query.Replace(parameter.Name, parameter.QueryValue);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an unexpected error, the method logs it and still returns the query with the
                // replacements already made before the failure.
                LoggingExtension.LogApplication(logger, ("ViewService | " + ("Error during Override Parameter Processing: " + (ex.Message + "."))), "Executions", "Error", currentUserId, 0, null);
            }

            return query;
        }
    }
}
